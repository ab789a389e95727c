#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.DataBaseAccess;
using Agilent.ACE2.Shared.MultiDevHwConfig;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;

using Microsoft.Practices.Unity;

using Agilent.Tlo.Kf.Comm;

using Connectivity.CommonOsAbstractions;

using Microsoft.Practices.Prism.Modularity;

#endregion


namespace Agilent.ACE2.Shared.IoAgents.IoAgentAsrlRemote
{
    /// <summary>
    /// This class implements the IVerifyStrategy interface for the
    /// IoAgentBase class.
    /// </summary>
    public class IoAgentModuleAsrlRemote : IoAgentBase,
                                           IBasicAgent,
                                           IModule,
                                           IDiscoveryStrategySlow,
                                           IVerifyStrategy,
                                           IInterfaceAgent,
                                           IManuallyAdd,
                                           IFindAvailableRemoteDevices
    {
        #region Constructor and Initialize

        /// <summary>
        /// Create a new instance of this class with the specified IUnityContainer.
        /// </summary>
        /// <param name="container"></param>
        public IoAgentModuleAsrlRemote(IUnityContainer container)
        {
            _container = container;

            // By default, device identification runs on a separate thread
            // and is abandoned after 10 seconds.
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// Get the name (id) of this I/O agent implementation.
        /// </summary>
        /// <returns>The agent's name (id).</returns>
        public static string GetAgentId()
        {
            return "IoAgentAsrlRemote";
        }

        /// <summary>
        /// Get the driver's Tulip name.
        /// Required to be a static member function of this class.
        /// </summary>
        /// <returns></returns>
        public static string GetTulipDriverName()
        {
            return null;
        }

        /// <summary>
        /// Get the 'VisaIntfTypeString'.
        /// Required to be a static member function of this class.
        /// </summary>
        /// <returns></returns>
        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.Asrl);
        }

        /// <summary>
        /// Get the 'EnableExportDefault' flag.
        /// Required to be a static member function of this class.
        /// </summary>
        /// <returns>'True' if exporting is default, else 'False'.</returns>
        public static bool GetEnableExportDefault()
        {
            return true;
        }

        /// <summary>
        /// Get the 'AutoConfigPriority'.
        /// Required to be a static member function of this class.
        /// </summary>
        /// <returns></returns>
        public static int GetAutoConfigPriority()
        {
            return -200;
        }

        /// <summary>
        /// Get or set a value indicating whether device identification is done
        /// on the calling thread.
        /// </summary>
        public bool SynchronousIoMode { get; set; }

        /// <summary>
        /// Get or set the time allowed for device identification when it is
        /// done on a separate thread.
        /// </summary>
        public int AsynchronousIoTimeoutMilliseconds { get; set; }

        /// <summary>
        /// Get the I/O agent's id.
        /// </summary>
        public string AgentId
        {
            get
            {
                return GetAgentId();
            }
        }

        ///<summary>
        /// Do all initialization steps upon load of this object.
        /// The iVisaIo object has not yet been fully initialized.
        /// </summary>
        public void Initialize()
        {
            if (_container == null)
            {
                return;
            }

            if (_container.IsRegistered<IAceLog>())
            {
                _log = _container.Resolve<IAceLog>();
            }

            // Register the IoRegistry that is needed by the SubApi modules.
            if (!_container.IsRegistered<IIoRegistry>())
            {
                _container.RegisterType<IIoRegistry, IoRegistry>(new TransientLifetimeManager());
            }

            // Register the NonconfigDataManager that is needed for diagnostics data storage and retrieval.
            if (!_container.IsRegistered<INonconfigDataManager>())
            {
                _container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>(new TransientLifetimeManager());
            }
            // Register the remote client factory used by the discovery strategies.
            if (!_container.IsRegistered<IIORemoteClientFactory>())
            {
                _container.RegisterType<IIORemoteClientFactory, IORemoteClientFactory>(new TransientLifetimeManager());
            }

            // Register Interface Agent config dll resolver.
            if (!_container.IsRegistered<IConfigDll>(this.AgentId))
            {
                _container.RegisterType<IConfigDll, HwConfigAsrlRemote>(
                                                            AgentId,
                                                            new ContainerControlledLifetimeManager());
            }

            _container.RegisterInstance<IBasicAgent>(this.AgentId,
                                                   (IBasicAgent)this,
                                                   new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IDiscoveryStrategySlow>(this.AgentId,
                                                    (IDiscoveryStrategySlow)this,
                                                    new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IInterfaceAgent>(this.AgentId,
                                                         (IInterfaceAgent)this,
                                                         new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IVerifyStrategy>(this.AgentId,
                                                    (IVerifyStrategy)this,
                                                    new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IManuallyAdd>(this.AgentId,
                                                         (IManuallyAdd)this,
                                                         new ContainerControlledLifetimeManager());
			_container.RegisterInstance<IFindAvailableRemoteDevices>(this.AgentId,
																	 (IFindAvailableRemoteDevices)this,
																	 new ContainerControlledLifetimeManager());

            _visaIdManager = _container.Resolve<InterfaceIdManager>("VISAInterfaceIds");
            _siclIdManager = _container.Resolve<InterfaceIdManager>("SICLInterfaceIds");
        }
        #endregion

        #region IDiscoveryStrategySlow Members

        /// <summary>
        /// Perform discovery on the specified element.
        /// </summary>
        /// <param name="discoveryRoot">
        /// The element to perform discovery on.
        /// </param>
        /// <returns>
        /// The discovered LAN interfaces and devices.
        /// </returns>
        public List<ModelElement> DoDiscoverySlow(ModelElement discoveryRoot, AceModelRestricted model)
        {
            List<ModelElement> discoveredList = new List<ModelElement>();

            ModelInterfaceAsrlRemote intf = discoveryRoot as ModelInterfaceAsrlRemote;
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();

                ModelElement[] modelInterfaces = model.GetInterfaces();
                if (intf == null)
                {
                    // then we are discover on the BaseInterface-level element.

                    foreach (ModelElement me in modelInterfaces)
                    {
                        InterfaceDoDiscovery(hw, me, model, discoveredList);
                    }
                }   // endif intf==null (ie, discoveryRoot is BaseInterface level)
                else
                {
                    InterfaceDoDiscovery(hw, intf, model, discoveredList);
                }   // endif intf==null else

                hw.UninitializeDll();

            }   // endif hw != null

            return discoveredList;
        }

        //
        // Perform discovery of Asrl interfaces and their connected devices.
        //
        private void InterfaceDoDiscovery(IConfigDll hw,
                                           ModelElement modelInterface,
                                           AceModelRestricted model,
                                           List<ModelElement> list)
        {
            if ((modelInterface as ModelInterfaceAsrlRemote) != null)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: finding devices on {1}.",
                                                      LogUtils.MethodName(this),
                                                      modelInterface.ToString()));
                }

                ModelInterfaceAsrlRemote modelInterfaceAsrlRemote = (ModelInterfaceAsrlRemote)modelInterface;
                ModelInterfaceAsrlRemote copiedIntf = (ModelInterfaceAsrlRemote)modelInterfaceAsrlRemote.MakeCopy();

                //find the TCPIP interfaceId that matches 'LocalLANName'.
                if (string.IsNullOrEmpty(copiedIntf.TcpipInterfaceId) && !string.IsNullOrEmpty(copiedIntf.LocalLANName))
                {
                    foreach (ModelElement me in model.GetAllElements())
                    {
                        ModelInterfaceTcpip tcpip = me as ModelInterfaceTcpip;
                        if (tcpip != null && tcpip.SiclInterfaceId == copiedIntf.LocalLANName)
                        {
                            copiedIntf.TcpipInterfaceId = tcpip.VisaName;
                            break;
                        }
                    }
                }

                list.Add(copiedIntf);

                FindAndUpdateDevices(hw, list, modelInterfaceAsrlRemote, copiedIntf, model);

            }   // endif(modelInterface as ModelInterfaceAsrlRemote) != null
        }

        // Compare the known devices of an interface with those currently available.
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list,
                        ModelInterface interfaceElement, ModelInterface interfaceElementCopy,
                        AceModelRestricted model)
        {
            // Need to remember my children in the original AceModel.  Need to compare them against
            // what I find on the network-
            List<ModelDeviceAsrlRemote> currentChildren = new List<ModelDeviceAsrlRemote>();

            ModelInterfaceAsrlRemote copiedIntf = interfaceElementCopy as ModelInterfaceAsrlRemote;
            foreach (ModelElement deviceElement in model.GetChildren(interfaceElement))
            {
                ModelDeviceAsrlRemote myDeviceElement = deviceElement as ModelDeviceAsrlRemote;
                if (myDeviceElement != null)
                {
                    ModelDeviceAsrlRemote copiedDevice = (ModelDeviceAsrlRemote)myDeviceElement.MakeCopy();
                    copiedDevice.Parent = interfaceElement;
                    currentChildren.Add(copiedDevice);
                }
            }   // endforeach(ModelElement deviceElement in model.GetChildren(interfaceElement))

            // Now that I have remember what I know about this interface, ask the hw target
            // what devices are there.
            List<ModelDevice> actualChildren = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));

            foreach (ModelDeviceAsrlRemote thisDevice in currentChildren)
            {
                ModelDevice deviceIDekhNow = null;

                foreach (ModelDevice idenk in actualChildren)
                {
                    if (idenk.IsEquivalent(thisDevice))
                    {
                        // we can move bits, just for bookkeeping.
                        ModelDeviceAsrlRemote myIdenk = (ModelDeviceAsrlRemote)(thisDevice.MakeCopy());
                        myIdenk.Verified = false;
                        myIdenk.Failed = false;
                        myIdenk.Deleted = false; // debatable
                        copiedIntf.DeviceStaticallyDefined = myIdenk.StaticallyDefined;
                        copiedIntf.DeviceAutoIdentify = myIdenk.AutoIdentify;

                        list.Add(myIdenk);

                        deviceIDekhNow = idenk;
                        break;
                    }
                }   // endfor (ModelDevice idenk in actualChildren)

                if (deviceIDekhNow == null)
                {
                    // we have no matches.  Time to mark the device as deleted.
                    ModelDeviceAsrlRemote alreadyHazIdenk = (ModelDeviceAsrlRemote)(thisDevice.MakeCopy());
                    alreadyHazIdenk.Deleted = true;
                    // this display as DAK could be misleading to customers.
                    copiedIntf.DeviceStaticallyDefined = false;

                    list.Add(alreadyHazIdenk);
                }
                else
                {
                    // Got one- remove it from the list.
                    actualChildren.Remove(deviceIDekhNow);

                }

            }   // endforeach(ModelDevice thisChild in currentChildren)

            // now, everything left in actualChildren gets sent back to amodel as new elements.
            foreach (ModelDevice idenk in actualChildren)
            {
                // We know who owns these devices, so attach them to this interface.
                idenk.ParentId = interfaceElement.PersistentId;
                idenk.AgentName = interfaceElement.AgentName;
                idenk.Parent = interfaceElement;

                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1} is new", LogUtils.MethodName(this), idenk.ToString()));
                }
                copiedIntf.DeviceStaticallyDefined = idenk.StaticallyDefined;
                copiedIntf.DeviceAutoIdentify = idenk.AutoIdentify;

                list.Add(idenk);
            }   // end foreach(ModelDevice idenk in actualChildren)

        }   // ends FindAndUpdateDevices

        #endregion

        #region IInterfaceAgent Members

        /// <summary>
        /// Get the I/O agent's name (agent id).
        /// </summary>
        public string AgentName
        {
            get
            {
                return GetAgentId();
            }
        }

        ///<summary>
        /// Get the VISA interface type string.
        /// That is, this agent's channel type.
        ///</summary>
        public string VisaIntfTypeString
        {
            get { return GetVisaIntfTypeString(); }
        }

        ///<summary>
        /// Get the 'EnableExportDefault' setting for this I/O agent.
        ///</summary>
        public bool EnableExportDefault
        {
            get { return GetEnableExportDefault(); }
        }

        ///<summary>
        /// Get the 'AutoConfigPriority' setting for this I/O agent.
        /// The higher the number the higher the priority.
        ///</summary>
        public int AutoConfigurePriority
        {
            get { return GetAutoConfigPriority(); }
        }

        ///<summary>
        /// Get a value indicating whether this I/O agent 'claims' responsibility for an interface record.
        ///</summary>
        ///<param name="raw">The interface record to examine.</param>
        ///<returns>A value indicating whether responsibility is claimed.</returns>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            string lanName = raw.GetString("LANName");
            string visaName = raw.GetString("VisaName").ToUpper();
            string agentName = raw.GetString("AgentName");
            if (agentName == String.Empty)
            {
                agentName = this.AgentId;
            }

            bool claim = false;
            string recordType = raw.GetString("RecordType");

            if ((agentName == this.AgentId)
                       && visaName.Contains("ASRL")    // case insensitive
                       && !string.IsNullOrEmpty(lanName)
                       )
            {
                claim = true;
            }

            return claim;
        }

        ///<summary>
        /// Get a value indicating whether sufficient information exists in the device
        /// record to re-construct the device.
        ///</summary>
        ///<param name="raw">The device record to examine.</param>
        ///<returns>A value indicating whether enough information exists to reconstitute the device.</returns>
        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            string visaName = raw.GetString("Interface");
            string visaAddress = raw.GetString("VisaAddress").ToUpper();
            string siclAddress = raw.GetString("SiclAddress");
            string elementAgentName = raw.GetString("AgentName");
            if (elementAgentName == String.Empty)
            {
                elementAgentName = this.AgentId;
            }

            bool canReconstitute = false;
            string recordType = raw.GetString("RecordType");

            if (recordType == "Instrument")
            {
                if(elementAgentName == GetAgentId()
                           && visaAddress.Contains("ASRL")    // case insensitive
                           && !visaAddress.Contains("VISAINTFRSRC")
                           && siclAddress.Contains("[")
                           )
                {
                    canReconstitute = true;
                }
            }
            else if (elementAgentName == this.AgentId    // The DataStoreManager only asks for same-id'ed devices.
                    && visaName == GetTulipDriverName())
            {
                canReconstitute = true;
            }

            return canReconstitute;
        }

        ///<summary>
        /// Create a ModelInterface and populate it from the name/value pair information
        /// in the specified InterfaceDataRecord.
        ///</summary>
        ///<param name="raw">The source name/value data to use to create and populate the ModelInterface.</param>
        ///<returns>A fully created and populated instance of ModelInterface.</returns>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null)
            {
                return null;
            }
            if (!CanReconstituteThis(raw))
            {
                return null;
            }

            ModelInterfaceAsrlRemote interfaceElement = new ModelInterfaceAsrlRemote();
            ExtractCommonInterfacePropertiesFromNVPairs(raw, interfaceElement);

            string agentName = raw.GetString("AgentName");
            if (string.IsNullOrEmpty(agentName))
            {
                interfaceElement.AgentName = this.AgentId;
            }

            interfaceElement.Hostname = raw.GetString("Hostname");
            interfaceElement.RemoteSiclIntf = raw.GetString("RemoteSiclIntf");
            interfaceElement.LocalLANName = raw.GetString("LocalLANName");
            interfaceElement.LANName = raw.GetString("LANName");
            interfaceElement.TcpipInterfaceId = raw.GetString("TcpipInterfaceId");
            interfaceElement.DeviceAutoIdentify = raw.GetBool("DeviceAutoIdentify");
            interfaceElement.DeviceStaticallyDefined = true;
            // just to be sure.  We don't want this interface populating during a discovery search.
            interfaceElement.StaticallyDefined = true;

            interfaceElement.Dirty = false;
            return interfaceElement;
        }

        ///<summary>
        /// Create a ModelDevice and populate it from the name/PropertyValuePair information
        /// in the specified DeviceDataRecord.  In this case, we don't even know the kind of
        /// device ahead of time.
        ///</summary>
        ///<param name="raw">The source name/value data to use to create and populate the ModelDevice.</param>
        ///<returns>A fully created and populated instance of ModelDevice.</returns>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstituteThis(raw))
            {
                return null;
            }

            ModelDeviceAsrlRemote deviceElement = new ModelDeviceAsrlRemote();
            ExtractCommonDevicePropertiesFromNVPairs(raw, deviceElement);

            string agentName = raw.GetString("AgentName");
            if (string.IsNullOrEmpty(agentName))
            {
                deviceElement.AgentName = this.AgentId;
            }

            if(deviceElement.PersistentId == null)
                deviceElement.PersistentId = raw.GetString("PersistentId");

            return deviceElement;
        }

        ///<summary>
        /// Create an InterfaceDataRecord from the port information in the specified model interface.
        ///</summary>
        ///<param name="intfc">The model interface to that defines the port.</param>
        ///<returns>A fully created InterfaceDataRecord.</returns>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            InterfaceDataRecord record = new InterfaceDataRecord(intfc.PersistentId);

            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, record);
                record.AddProperty("AgentName", this.AgentId);
                record.AddProperty("VisaIntfType", this.VisaIntfTypeString);
            }

            ModelInterfaceAsrlRemote rsi = intfc as ModelInterfaceAsrlRemote;
            if (rsi != null)
            {
                record.AddProperty("Hostname", rsi.Hostname);
                record.AddProperty("RemoteSiclIntf", rsi.RemoteSiclIntf);
                record.AddProperty("LocalLANName", rsi.LocalLANName);
                record.AddProperty("LANName", rsi.LANName);
                record.AddProperty("TcpipInterfaceId", rsi.TcpipInterfaceId);
                record.AddProperty("DeviceStaticallyDefined", rsi.DeviceStaticallyDefined.ToString());
                record.AddProperty("DeviceAutoIdentify", rsi.DeviceAutoIdentify.ToString());
            }

            return record;
        }

        ///<summary>
        /// Creates a DeviceDataRecord and adds the specified device information as
        /// name/value pairs to the record.
        ///</summary>
        ///<param name="device">The ModelDevice to. That define the device.</param>
        ///<returns>A fully created DeviceDataRecord.</returns>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            DeviceDataRecord record = new DeviceDataRecord(device.ParentId);

            ModelDeviceAsrlRemote rsiDevice = device as ModelDeviceAsrlRemote;
            if (rsiDevice != null)
            {
                AddCommonDevicePropertiesAsNVPairs(device, record);
                record.AddProperty("AgentName", this.AgentId);
            }

            return record;
        }

        ///<summary>
        /// Do automatic configuration on a specified model I/O interface.
        ///</summary>
        ///<param name="model">The current model of the I/O stack.</param>
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            //  For concurrency reasons (referring to the configuration engine, not multi-threading),
            //  it is important to return as quickly as possible if there is nothing to do.
            //  This interface agent has nothing to do during this phase.

            List<ModelInterface> unConfiguredInterfaces = new List<ModelInterface>();

            return unConfiguredInterfaces.ToArray();
        }

        private ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model)
        {
            List<ModelInterface> unconfiguredInterfaces = new List<ModelInterface>();

            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null && model != null)
            {
                hw.InitializeDll();
            }
            else
            {
                return unconfiguredInterfaces.ToArray();
            }

            ModelElement[] interfaces = model.GetInterfaces();

            ModelInterface[] availableInterfaces = hw.GetAvailableInterfaces();
            foreach (ModelInterface intf in availableInterfaces)
            {
                bool foundIt = false;
                ModelInterfaceAsrlRemote tlIntf = intf as ModelInterfaceAsrlRemote;
                foreach (ModelElement element in interfaces)
                {
                    ModelInterfaceAsrlRemote modelIntf = element as ModelInterfaceAsrlRemote;
                    if (modelIntf != null && modelIntf.AgentName == tlIntf.AgentName && modelIntf.IsEquivalent(tlIntf))
                    {
                        foundIt = true;
                        break;
                    }
                }
                if (!foundIt)
                {
                    unconfiguredInterfaces.Add(intf);
                }
            }

            return unconfiguredInterfaces.ToArray();
        }

        #endregion

        #region IVerifyStrategy Members

        /// <summary>
        /// Verifies that the presence of the specified element.
        /// </summary>
        /// <param name="element">The element to verify.</param>
        /// <param name="model">The current model.</param>
        /// <returns>A copy of the model element that includes results of the verification requested.</returns>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            // Prepare staring point for result.
            ModelElement elementCopy = element.MakeCopy();

            elementCopy.Verified = true;
            elementCopy.Failed = true;

            //
            // Do what needs to be done.
            //
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(elementCopy);
                hw.UninitializeDll();
            }

            //
            // Post-verify actions needed
            //
            if (elementCopy.Failed)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1} is not present.",
                                               LogUtils.MethodName(this),
                                               elementCopy.VisaName));
                }
            }
            else
            {
                if (elementCopy as ModelInterfaceAsrlRemote != null)
                {

                }
                else if (elementCopy as ModelDeviceAsrlRemote != null)
                {
                    ModelDeviceAsrlRemote myElement = elementCopy as ModelDeviceAsrlRemote;
                    ModelInterfaceAsrlRemote intfc = null;

                    ModelElement parentElement = model.GetParent(element);
                    if (parentElement!=null)
                    {
                        intfc = parentElement as ModelInterfaceAsrlRemote;
                    }
                    if (intfc != null)
                    {
                        ((ModelDeviceAsrlRemote)myElement).LastKnownParentVisaName = intfc.VisaName;
                        ((ModelDeviceAsrlRemote)myElement).LastKnownParentSiclInterfaceId = intfc.LANName;

                        if (((ModelDeviceAsrlRemote)myElement).AutoIdentify)
                        {
                            // Retrieve instrument identifying data
                            DeviceIdentifyingData idnData = new DeviceIdentifyingData();
                            if (SynchronousIoMode)
                            {
                                GetDeviceAttributes(myElement.VisaName, idnData);
                            }
                            else
                            {
                                GetDeviceAttributesTimed(myElement.VisaName, idnData, AsynchronousIoTimeoutMilliseconds);
                            }

                            myElement.Failed = !String.IsNullOrEmpty(idnData.FailedReason);
                            myElement.Warning = !String.IsNullOrEmpty(idnData.WarningReason);
                            if (!myElement.Failed && !myElement.Warning)
                            {
                                // Record instrument identifying data
                                myElement.Manufacturer = idnData.Manufacturer;
                                myElement.ModelNumber = idnData.ModelNumber;
                                myElement.SerialNumber = idnData.SerialNumber;
                                myElement.FirmwareRevision = idnData.FirmwareRevision;
                            }
                            else
                            {
                                myElement.Manufacturer = "<unknown>";
                                myElement.ModelNumber = "<unknown>";
                                myElement.SerialNumber = "<unknown>";
                                myElement.FirmwareRevision = "<unknown>";

                                myElement.FailedReason = idnData.FailedReason;
                                myElement.WarningReason = idnData.WarningReason;
                            }
                        }
                        else
                        {
                            // Set the instrument identifying data to "<unknown>"
                            myElement.Manufacturer = "<unknown>";
                            myElement.ModelNumber = "<unknown>";
                            myElement.SerialNumber = "<unknown>";
                            myElement.FirmwareRevision = "<unknown>";

                            myElement.FailedReason = "";
                            myElement.WarningReason = "";
                            myElement.Failed = false;
                            myElement.Warning = false;
                        }
                    }
                    else
                    {
                        myElement.Failed = true;
                        myElement.FailedReason = "No parent interface was found for this device.";
                    }

                }   // if elementCopy as ModelDeviceAsrlRemote != null
                else
                {
                    elementCopy.FailedReason = "This is not a valid element for this agent.";

                    // Assertion: This shouldn't happen.
                    if (_log != null)
                    {
                        _log.Error(elementCopy.FailedReason, LogUtils.MethodName(this));
                    }
                }   // if elementCopy as ModelDeviceAsrlRemote != null else
            }

            return elementCopy;
        }

        private void GetDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            Thread getAttributes = new Thread(delegate()
                {
                    try
                    {
                        GetDeviceAttributes(visaAddress, deviceData);
                    }
                    catch (ThreadInterruptedException)
                    {
                        deviceData.FailedReason = "Thread interrupted while getting device attributes";
                        if (_log != null)
                        {
                            _log.Error(string.Format("ThreadInterruptException while processing {0}", visaAddress),
                                       LogUtils.MethodName(this));
                        }
                    }
                });

            Stopwatch timer = new Stopwatch();
            timer.Restart();

            getAttributes.IsBackground = true;
            getAttributes.Start();

            if (!getAttributes.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout while getting device attributes";

                if (_log != null)
                {
                    _log.Error(string.Format("Timeout while getting device attributes of {0}", visaAddress),
                               LogUtils.MethodName(this));
                }
            }

            timer.Stop();

            if (deviceData.FailedReason == String.Empty)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} IDN = {3}",
                                               LogUtils.MethodName(this),
                                               timer.ElapsedMilliseconds,
                                               visaAddress,
                                               deviceData.IdnString));
                }
            }
            else
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} failed - {3}",
                                               LogUtils.MethodName(this),
                                               timer.ElapsedMilliseconds,
                                               visaAddress,
                                               deviceData.FailedReason));
                }
            }
            if (deviceData.WarningReason != String.Empty)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} warning - {3}",
                                               LogUtils.MethodName(this),
                                               timer.ElapsedMilliseconds,
                                               visaAddress,
                                               deviceData.WarningReason));
                }
            }
        }

        // like everyone else's.
        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            // Could have an exception at creation time if client is not available.
            try
            {
                IIORemoteClientFactory factory = _container.Resolve<IIORemoteClientFactory>();
                IIORemoteClient remoteClient = factory.GetRemoteAgilentVisaClient();

                if (remoteClient != null)
                {
                    remoteClient.SetUseAgilentVisa(true);

                    int ret = VisaBase.VI_ERROR_IO;
                    int defaultRM;
                    ret = remoteClient.ViOpenDefaultRM(out defaultRM);

                    if (ret >= VisaBase.VI_SUCCESS)
                    {
                        // open connection
                        int theInstrumentHandle;
                        ret = remoteClient.ViOpen(defaultRM, visaAddress, 0, 0, out theInstrumentHandle);
                        if (ret >= VisaBase.VI_SUCCESS)
                        {
                            // set the I/O timeout.
                            ((IVisaIo)remoteClient).ViSetAttribute(theInstrumentHandle, VisaBase.VI_ATTR_TMO_VALUE, 2000);

                            try
                            {
                                deviceData.ReadAndParseIdnStringData(remoteClient, theInstrumentHandle, visaAddress, false, 0, null);
                            }
                            catch
                            {
                                remoteClient.ViClose(theInstrumentHandle);
                                remoteClient.ViClose(defaultRM);
                                factory.UngetRemoteClient(remoteClient);
                                throw;
                            }

                            // close the instrument session.
                            remoteClient.ViClose(theInstrumentHandle);

                            // Report an unknown firmware revision if the device did not supply one.
                            if (!string.IsNullOrEmpty(deviceData.Manufacturer) && string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                deviceData.FirmwareRevision = "<unknown>";
                            }

                        }   // endif ret >= VI_SUCCESS - from remoteClient.ViOpen
                        else
                        {
                            if (_log != null)
                            {
                                _log.Message(string.Format("{0}: viOpen({1}) ERROR", LogUtils.MethodName(this), visaAddress));
                            }

                            deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(ret);
                        }   // endif ret >= VI_SUCCESS - from remoteClient.ViOpen else
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(ret);
                    }   // endif ret >= VI_SUCCESS - from viOpenDefaultRM

                    remoteClient.ViClose(defaultRM);
                }

                // Now, always.
                factory.UngetRemoteClient(remoteClient);
            }
            catch (Exception exc)
            {
                deviceData.FailedReason = string.Format("{0} threw an exception: {1}", LogUtils.MethodName(this), exc);
            }
        }


        // For Manual Add

        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            return new List<string> { "Remote serial instrument" };
        }

        private List<string> GetUsedVisaIds(AceModelRestricted model, string baseInterfaceName)
        {
            ModelElement[] interfaces = model.GetInterfacesOfVisaType(baseInterfaceName);

            List<string> usedVisaIds = new List<string>();
            for (int i = 0; i < interfaces.Count<ModelElement>(); ++i)
            {
                usedVisaIds.Add(interfaces[i].VisaName);
            }

            return usedVisaIds;

        }


        private List<string> GetAvailableTcpipAddresses(AceModelRestricted model)
        {
            // we should get one of those for free because of lan auto.
            ModelElement[] interfaces = model.GetInterfacesOfVisaType("TCPIP");
            List<string> availableAddresses = new List<string>();
            for (int i = 0; i < interfaces.Count<ModelElement>(); ++i)
            {
                availableAddresses.Add(interfaces[i].VisaName);
            }
            return availableAddresses;
        }

        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            string methodName = LogUtils.MethodName(this);
            if (_log != null)
            {
                _log.Message(string.Format("++{0} deviceName:{1}", methodName, deviceName));
            }

            ArgMap argMap = new ArgMap { };

            ModelInterfaceAsrlRemote newInterface = null;

            if (deviceName.StartsWith("Remote serial instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                string interfaceBaseName = "ASRL";
                newInterface = new ModelInterfaceAsrlRemote();
                if (newInterface == null)
                {
                    return argMap;
                }

                // Find interfaces of the correct type
                List<string> usedVisaIds = GetUsedVisaIds(model, interfaceBaseName);

                // The interface ids are taken from ASRL1 through ASRL255.
                int minimumId = 1;
                int maximumId = 255;
                string availableId = "ASRL1";

                bool gotOne = false;
                for (int i = minimumId; i <= maximumId; ++i)
                {
                    availableId = string.Format("{0}{1}", interfaceBaseName, i.ToString());
                    if (!usedVisaIds.Contains(availableId))
                    {
                        newInterface.VisaInterfaceId = availableId;
                        gotOne = true;
                        break;
                    }
                }

                if (!gotOne) // there were none available
                {
                    return argMap;
                }

                newInterface.StaticallyDefined = true;

                argMap = ApiRepresentationAsrlRemote.MakeInterfaceParameters(this, newInterface);

            }   // endif deviceName.StartsWith("Remote serial instrument"
            else    // unknown device-type
            {
                // Assertion
                if (_log != null)
                {
                    _log.Message(string.Format("{0} deviceName:{1}, unknown device type", methodName, deviceName));
                }
            }   // if deviceName.StartsWith

            return argMap;

        }   // ends GetManualAddParameters

        public ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model)
        {
            string methodName = LogUtils.MethodName(this);

            ModelElement constructedElement = null;

            IEnumerable argNames = ArgMap.DeepNames(parameters);
            string persistentId = parameters.GetString("PersistentId", String.Empty);

            if (name.StartsWith("Remote serial instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                InterfaceDataRecord raw = new InterfaceDataRecord(persistentId);

                foreach (object argObject in argNames)
                {
                    string argName = argObject as string;
                    if (argName != null)
                    {
                        string argValue = parameters.GetString(argName, null);
                        raw.AddProperty(argName, argValue);
                    }
                }

                constructedElement = ReconstituteInterface(raw);

                string localLANName;
                string tcpipInterfaceId = raw.GetString("TcpipInterfaceId");
                if (tcpipInterfaceId == null || tcpipInterfaceId == "")
                {
                    tcpipInterfaceId = "TCPIP0";
                }
                else
                {
                    tcpipInterfaceId = raw.GetString("TcpipInterfaceId");
                }
                ModelInterfaceTcpip modelInterfaceTcpip = (ModelInterfaceTcpip)model.FindElementByVisaName(tcpipInterfaceId);
                if (modelInterfaceTcpip != null)
                {
                    localLANName = modelInterfaceTcpip.SiclInterfaceId;
                    _lanProtocol = modelInterfaceTcpip.LanProtocol;
                }
                else
                {
                    // Assertion - This should never happen.
                    // This catch-all is just placeholder that does little other than enable
                    // us to use the 'lan[host]:intfc' concept.  Not 'autolocalhostN'.
                    localLANName = "lan";
                    _lanProtocol = "Automatic";
                }

                // the TCP/IP for this network card.
                ModelInterfaceAsrlRemote intfc = constructedElement as ModelInterfaceAsrlRemote;
                if (intfc != null)
                {
                    intfc.LocalLANName = localLANName;
                    intfc.LANName = string.Format("{0}[{1}]:{2}", intfc.LocalLANName, intfc.Hostname, intfc.RemoteSiclIntf);
                    intfc.DeviceStaticallyDefined = true;
                }
            }   // ends if name.StartsWith("Remote serial instrument"

            if (constructedElement != null && constructedElement.Parent == null)
            {
                // Unknown reason for needing the following, but its observed to be the
                // case.  When parameters are added at the API level <Parent> is not
                // getting set.
                if (constructedElement.ParentId.Length > 0)
                {
                    constructedElement.Parent = model.FindElementById(constructedElement.ParentId);
                }
            }
            return constructedElement;

        }   // ends ConstructElement


        // For Manual Edit
        //
        ///<summary> Gets a list of remote serial interfaces that can be edited.
        ///</summary>
        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            List<string> manuallyEditable = new List<string> { };

            List<string> remoteInstruments = model.GetInterfaces()
                                                   .Where(e => e is ModelInterfaceAsrlRemote)
                                                   .Select(e=>string.Format("{0} {1}::INSTR", "Remote serial instrument", e.VisaName))
                                                   .ToList<string>();
            manuallyEditable.AddRange(remoteInstruments);

            return manuallyEditable;
        }

        public ArgMap GetEditableParameters(string editName, AceModelRestricted model)
        {
            ArgMap argMap = new ArgMap { };
            string IOATYPE = string.Empty;
            string deviceAddress = string.Empty;

            if (editName.StartsWith("Remote serial instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                IOATYPE = editName.Replace("Remote serial instrument", string.Empty).Trim();
                deviceAddress = IOATYPE.Substring(0, IOATYPE.IndexOf(':'));

                ModelElement element = model.FindElementByVisaName(deviceAddress);

                if (element == null)
                {
                    // Nothing by this name in our model.
                    return argMap;
                }

                argMap = ApiRepresentationAsrlRemote.MakeInterfaceParameters(
                            this,
                            (ModelInterfaceAsrlRemote)element);
            }
            return argMap;
        }

        public List<ModelElement> DeleteDevice(string name, AceModelRestricted model)
        {
            List<ModelElement> deletedNodes;
            ModelElement doomedElement = null;
            ModelElement deletedElement = null;

            ModelElement deviceToRemove = model.FindElementById(name);
            if (deviceToRemove != null)
            {
                doomedElement = model.FindElementById(deviceToRemove.ParentId);
            }

            // remove it first.
            deletedNodes = DefaultDeleteAction.DefaultDeleteDevice(name, model);
            if (doomedElement != null)
            {
                deletedElement = doomedElement.MakeCopy();
                deletedElement.Deleted = true;
                deletedNodes.Add(deletedElement);
            }

            return deletedNodes;

        }   // ends DeleteDevice

        #endregion

        #region IFindAvailableRemoteDevices Members

        public List<RemoteInfo> FindDevices(FindScope scope, string localSiclLanName)
        {
            IFindRemoteInterfaces finder = _container.Resolve<IFindRemoteInterfaces>();
			List<RemoteInfo> availableDevices = finder.DiscoverServers(VisaInterfaceType.Asrl, localSiclLanName, progressCallback);
            return availableDevices;
        }

        public void PublishProgressMessageTarget(Action<RemoteInfo> callback)
        {
            progressCallback = callback;
        }

        public void CancelFind()
        {
            IFindRemoteInterfaces finder = _container.Resolve<IFindRemoteInterfaces>();
            finder.CancelFind();
        }

        #endregion


        #region Private fields

        // store these following our advanced configuration dialog.
        string _lanProtocol = "Automatic";

        // The Unity container through which all object are resolved/registered.
        private IUnityContainer _container;

        // The log object.
        private IAceLog _log;

        // All interface agents need to have their names in sync.
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceAsrlRemote).Name;
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceAsrlRemote).Name;

        // A VISA Id Manager.
        private InterfaceIdManager _visaIdManager;
        private InterfaceIdManager _siclIdManager;

        // update target.
        private Action<RemoteInfo> progressCallback = null;

        #endregion
    }
}
