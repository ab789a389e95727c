/////////////////////////////////////////////////////////////////////
//  This module will provide access to National Instruments 488.2
//  interfaces.
//

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Messaging;
using Agilent.ACE2.Shared.MessageTypes;
using Agilent.ACE2.Shared.Utilities;
using Agilent.ACE2.Utilities;
using Agilent.Tlo.Kf.Comm;
using Connectivity.CommonOsAbstractions;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;


namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibNi488
{
    public class IoAgentModuleGpibNi488 : IoAgentBase, IBasicAgent, IModule, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd, IPreRefresh
    {
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceGpibNi488).Name;
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceGpib).Name;

        private IUnityContainer _container;
        private IAceLog _log;

        #region Constructors and initializers

        /// <summary>
        /// Initializes a new instance of the <see cref="IoAgentModuleGpibNi488" /> class.
        /// </summary>
        public IoAgentModuleGpibNi488(IUnityContainer container)
        {
            _container = container;
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }
        #endregion

        #region Class/globally available constants

        // These are constants that other classes will need to access.

        /// <summary>
        /// Returns the name used to identify this IO agent.  This is the same name this
        /// module is/should be registered under.
        /// </summary>
        /// <returns>A string that names this IO agent</returns>
        public static string GetAgentId()
        {
            return "IoAgentGpibNi488";
        }

        /// <summary>
        /// Returns the name of the Tulip driver used for these interfaces.
        /// </summary>
        /// <returns>The Tulip driver name used for these interfaces</returns>
        public static string GetTulipDriverName()
        {
            return "nigpib";
        }

        /// <summary>
        /// This returns the string corresponding to the VISA interface type of these
        /// elements.  This is a user printable string that adds additional info such
        /// as manufacturer and bus type.
        /// </summary>
        /// <returns>A string that names this interface type</returns>
        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.Gpib);
        }

        public static bool GetEnableExportDefault()
        {
            return false;
        }

        public static int GetAutoConfigPriority()
        {
            return 1000;
        }
        #endregion
        #region IBasicAgent interface properties

        /// <summary>
        /// This IO agent can operated in synchronous or asynchronous mode.  It operates
        /// primarily in synchronous mode, but there are situations where it will allow
        /// some operation to run in the background.  Specifically, device discovery
        /// can be instructed to run in the background.
        /// </summary>
        public bool SynchronousIoMode { get; set; }

        /// <summary>
        /// This is the timeout value to be used on any asynchronous IO operation.  A
        /// value between 1 and this value (in milliseconds) will control how long this
        /// agent's hardware configuration dll will wait for a read to complete.
        /// </summary>
        public int AsynchronousIoTimeoutMilliseconds { get; set; }
        #endregion

        #region IBasicAgent members

        /// <summary>
        /// Gets the module's identifier.  This is actually GetAgentId(), which will be
        /// used to register itself with the container.
        /// </summary>
        public string AgentId
        {
            get
            {
                return GetAgentId();
            }
        }

        /// <summary>
        /// This method allows an agent to get itself initialized when it is being instantiated
        /// by the container.  You will get access to the container used to instantiate you.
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

            if (!_container.IsRegistered<IIoRegistry>())
            {
                _container.RegisterType<IIoRegistry, IoRegistry>(new TransientLifetimeManager());
            }

            if (!_container.IsRegistered<INonconfigDataManager>())
            {
                _container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>(new TransientLifetimeManager());
            }

            if (!_container.IsRegistered<IIORemoteClientFactory>())
            {
                _container.RegisterType<IIORemoteClientFactory, IORemoteClientFactory>(new TransientLifetimeManager());
            }

            if (!_container.IsRegistered<IConfigDll>(AgentId))
            {
                _container.RegisterType<IConfigDll, HwConfigGpibNi488>(AgentId, new ContainerControlledLifetimeManager());
            }

            _container.RegisterInstance<IBasicAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IDiscoveryStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IInterfaceAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IManuallyAdd>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IPreRefresh>(AgentId, this, new ContainerControlledLifetimeManager());

            if (!_container.IsRegistered<IDiscoveryBackgroundProcess>(AgentId))
            {
                if (_container.IsRegistered<IRequestService>())
                {
                    IAppConfig appConfig = _container.Resolve<IAppConfig>();
                    int timedDiscoveryMs = appConfig.TimedDiscoveryGpibNi488Ms;

                    IConfigDll hw = _container.Resolve<IConfigDll>(AgentId);
                    INonconfigDataManager nonConfigDataMan = _container.Resolve<INonconfigDataManager>();
                    var requestService = _container.Resolve<IRequestService>();
                    var bgprocess = new BackgroundProcessGpibNi488(timedDiscoveryMs, requestService, hw, nonConfigDataMan, this, _log);
                    _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentName, bgprocess, new ContainerControlledLifetimeManager());
                }
            }
        }
        #endregion

        #region IDiscoveryStrategy members

        /// <summary>
        /// You should perform your device discovery and modification tasks here.  The name of your
        /// IO agent will be used to resolve the IConfigDll interface and store it in hw.
        /// </summary>
        /// <param name="discoveryRoot">The element whose children are to be discovered</param>
        /// <param name="model">The ACE model for all elements</param>
        /// <returns></returns>
        public List<ModelElement> DoDiscovery(ModelElement discoveryRoot, AceModelRestricted model)
        {
            List<ModelElement> returnList = new List<ModelElement>();
            var discoveryInterface = discoveryRoot as ModelInterfaceGpibNi488;
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);

            if (hw != null)
            {
                hw.InitializeDll();

                // if we weren't given a specific interface to discover, go and discover all of them
                ModelElement[] interfaces = model.GetInterfaces();
                if (discoveryInterface == null)
                {
                    foreach (ModelElement modelInterface in interfaces)
                    {
                        InterfaceDoDiscovery(hw, modelInterface, model, returnList);
                    }
                }
                else
                {
                    InterfaceDoDiscovery(hw, discoveryInterface, model, returnList);
                }

                hw.UninitializeDll();
            }

            return returnList;
        }

        /// <summary>
        /// This will check that the interface to our devices still exists, and delete all devices if it
        /// is not present.  If it is present and is not a ni-488 system controller, then we're done.
        /// If it is present and is a ni-488 system controller, then we will do a full-up scan of the
        /// GPIB bus for all devices, and will update the devices.
        /// </summary>
        /// <param name="hw">The hardware DLL to use to discover the devices</param>
        /// <param name="modelInterface">This will be provided with the to-be-discovered IO interface</param>
        /// <param name="model">This will be provided with the entire GROS model</param>
        /// <param name="list">The list of ModelElements to return when we're done</param>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, AceModelRestricted model, List<ModelElement> list)
        {
            string methodName = LogUtils.MethodName(this);

            var interfaceCasted = modelInterface as ModelInterfaceGpibNi488;
            if (interfaceCasted != null)
            {
                var copyInterface = (ModelInterfaceGpibNi488)interfaceCasted.MakeCopy();
                if (InterfaceIsPresent(hw, copyInterface))
                {
                    list.Add(copyInterface);

                    if (interfaceCasted.NiSystemController)
                    {
                        // mark all of our children as dirty
                        FindAndUpdateDevices(hw, list, interfaceCasted, model);
                    }
                    else
                    {
                        ModelElement[] elements = model.GetDevices();
                        foreach (ModelElement device in elements)
                        {
                            if (copyInterface.ElementIsMyChild(device))
                            {
                                ModelDeviceGpib gpibCasted = (ModelDeviceGpib)device.MakeCopy();

                                // we also need to delete this child, since it can't talk GPIB on
                                // this interface any longer
                                gpibCasted.Deleted = true;
                                list.Add(gpibCasted);
                            }
                        }
                    }
                }
                else
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: {1} interface is no longer present.", methodName, modelInterface));
                    }
                    copyInterface.Failed = true;
                    list.Add(copyInterface);

                    // we should also fail all children
                    ModelElement[] elements = model.GetDevices();
                    foreach (ModelElement device in elements)
                    {
                        if (copyInterface.ElementIsMyChild(device))
                        {
                            ModelDeviceGpib gpibCasted = (ModelDeviceGpib)device.MakeCopy();
                            gpibCasted.Failed = true;
                            list.Add(gpibCasted);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method is responsible for updating the ModelDeviceGpib instances on this GPIB
        /// interface.  It will create new ones if they don't exist, delete ones that don't appear
        /// to be present any longer, and update the ones that are still present.
        /// 
        /// Note that we only call thie function if we are a NI-488 system controller.
        /// </summary>
        /// <param name="hw">The hardware DLL to use to discover the devices</param>
        /// <param name="list">The list of ModelElements to return when we're done</param>
        /// <param name="interfaceElement">This will be provided with the to-be-discovered IO interface</param>
        /// <param name="model">This will be provided with the entire GROS model</param>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list,
                                          ModelInterface interfaceElement, AceModelRestricted model)
        {
            string methodName = methodName = LogUtils.MethodName(this);

            // get all the children we think are present, and save them in our own device list
            var ourDeviceList = new List<ModelDeviceGpib>();
            foreach (ModelElement element in model.GetChildren(interfaceElement))
            {
                var deviceElement = element as ModelDeviceGpib;
                if (deviceElement != null)
                {
                    var cast = (ModelDeviceGpib)deviceElement.MakeCopy();
                    ourDeviceList.Add(cast);
                }
            }

            // Now ask the hw for a list of its devices.  If the 'AutoDiscoverDevices' flag is set in the
            // interface, then we will get the driver's response.  If it is not set, then we will just
            // respond to each of the devices we presently think are there.  If a device is not there, we
            // will fail it.  (This allows the user to create a NON-NI-488 device for this interface.)
            List<ModelDevice> ourList;
            if (interfaceElement.AutoDiscoverDevices)
            {
                ourList = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));
            }
            else
            {
                ourList = new List<ModelDevice>(ourDeviceList);
            }

            // now go through each of our previously found devices
            foreach (ModelDeviceGpib currentDevice in ourDeviceList)
            {
                ModelDevice activeDevice = null;
                foreach (ModelDevice aDevice in ourList)
                {
                    var castDevice = aDevice as ModelDeviceGpib;
                    if (castDevice.IsEquivalent(currentDevice))
                    {
                        var copyDevice = (ModelDeviceGpib)currentDevice.MakeCopy();
                        copyDevice.Verified = false;
                        copyDevice.Failed = false;
                        copyDevice.Deleted = false;

                        // this copy may have some device properties that have not been updated, which
                        // will be fixed when we actually verify this device.
                        list.Add(copyDevice);
                        activeDevice = aDevice;
                        break;
                    }
                }

                // if the device is not in the list, then fail it
                if (activeDevice == null)
                {
                    var failedDevice = (ModelDeviceGpib)currentDevice.MakeCopy();
                    failedDevice.Failed = true;
                    list.Add(failedDevice);
                }
                else
                {
                    // this device has been found.  Remove it from ourList, so we don't
                    // end up returning a device we already know about.
                    ourList.Remove(activeDevice);
                }
            }

            // now go through our list again, which at this point will be containing new
            // devices.  These will need to be added to our list.
            foreach (ModelDevice newDevice in ourList)
            {
                newDevice.ParentId = interfaceElement.PersistentId;
                newDevice.AgentName = interfaceElement.AgentName;
                newDevice.Parent = interfaceElement;
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1} is new", methodName, newDevice));
                }
                list.Add(newDevice);
            }
        }

        /// <summary>
        /// Returns whether the interface element passed in is currently found on the system.
        /// </summary>
        /// <param name="hw">The hardware DLL to use to discover the devices</param>
        /// <param name="modelInterface">An interface instance to check</param>
        /// <returns>True if the interface is found in the system, false otherwise</returns>
        private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            bool found = false;

            // first, check if the interface is actually being presented to us by the DLL
            ModelInterface[] interfaces = hw.GetAvailableInterfaces();

            var checkNiModelInterface = modelInterface as ModelInterfaceGpibNi488;

            foreach (ModelInterface iface in interfaces)
            {
                if (modelInterface.AgentName == iface.AgentName)
                {
                    var niInterface = iface as ModelInterfaceGpibNi488;

                    // this was the closest we could get
                    if (niInterface != null && checkNiModelInterface != null && niInterface.IsEquivalent(checkNiModelInterface))
                    {
                        found = true;
                        break;
                    }
                }
            }

            return found;
        }
        #endregion

        #region IInterfaceAgent members

        /// <summary>
        /// Gets the name of this agent.  This is the same as GetAgentId().
        /// </summary>
        public string AgentName
        {
            get
            {
                return GetAgentId();
            }
        }

        /// <summary>
        /// Gets the VISA interface type string of the elements handled by this agent.
        /// </summary>
        public string VisaIntfTypeString
        {
            get
            {
                return GetVisaIntfTypeString();
            }
        }

        public bool EnableExportDefault
        {
            get
            {
                return GetEnableExportDefault();
            }
        }

        public int AutoConfigurePriority
        {
            get
            {
                return GetAutoConfigPriority();
            }
        }

        /// <summary>
        /// Returns whether this agent can create an interface from the record passed in.
        /// </summary>
        /// <param name="raw">The stored interface record</param>
        /// <returns>True if the record belongs to this agent and driver</returns>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            string driverName = raw.GetString("Interface");
            string agentName = raw.GetString("AgentName");

            // records without an agent name are treated as ours
            if (agentName == string.Empty)
            {
                agentName = AgentId;
            }

            bool canReconstitute = false;
            if (agentName == AgentId && driverName == GetTulipDriverName())
            {
                canReconstitute = true;
            }

            return canReconstitute;
        }

        /// <summary>
        /// Returns whether this agent can create a device from the record passed in.
        /// </summary>
        /// <param name="raw">The stored device record</param>
        /// <returns>True if the record belongs to this agent and driver and is not an interface resource</returns>
        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            string driverName = raw.GetString("Interface");
            string agentName = raw.GetString("AgentName");
            string visaAddress = raw.GetString("VisaAddress").ToUpper();

            // records without an agent name are treated as ours
            if (agentName == string.Empty)
            {
                agentName = AgentId;
            }

            bool canReconstitute = false;
            if (agentName == AgentId && driverName == GetTulipDriverName() && !visaAddress.Contains("VISAINTFRSRC"))
            {
                canReconstitute = true;
            }

            return canReconstitute;
        }

        /// <summary>
        /// This method will be called when it is time to create a ModelInterface representation of
        /// an element to be contained in the GROS model.
        /// </summary>
        /// <param name="raw">An object containing the values to be associated with this element</param>
        /// <returns>The corresponding ModelInterface, null if we couldn't</returns>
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

            var retInterface = new ModelInterfaceGpibNi488();
            ExtractCommonInterfacePropertiesFromNVPairs(raw, retInterface);

            // now do the properties that are special to this interface
            retInterface.NiBusAddress = raw.GetInt("BusAddress");
            retInterface.NiSystemController = raw.GetBool("SystemController");
            retInterface.NiBoardNumber = raw.GetInt("BoardNumber");
            retInterface.NiStartWithRENTrue = raw.GetBool("StartWithRENTrue");
            retInterface.NiIopenTimeout = raw.GetInt("IopenTimeout");
            retInterface.NiIrqLoopDelay = raw.GetInt("IrqLoopDelay");
            retInterface.NiIcloseDelay = raw.GetInt("IcloseDelay");

            retInterface.Dirty = false;
            return retInterface;
        }
        #endregion

        #region IDeviceAgent members

        /// <summary>
        /// This method will be called when it is time to create a ModelElement representation of
        /// an instrument.
        /// </summary>
        /// <param name="raw">An object containing the values to be associated with this element</param>
        /// <returns></returns>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstituteThis(raw))
            {
                return null;
            }

            var elem = new ModelDeviceGpib(GetAgentId());
            ExtractCommonDevicePropertiesFromNVPairs(raw, elem);

            elem.PrimaryAddress = raw.GetInt("PrimaryAddress", -1);
            elem.SecondaryAddress = raw.GetInt("SecondaryAddress", -1);

            if (elem.PrimaryAddress == -1)
            {
                string visaAddr = raw.GetString("VisaAddress");
                var visaInfo = new VisaInfo(visaAddr);
                elem.PrimaryAddress = visaInfo.GetNumericParam(0, -1);
                elem.SecondaryAddress = visaInfo.GetNumericParam(1, -1);
            }

            return elem;
        }

        /// <summary>
        /// This method will be called anytime that we need to create a data structure that 
        /// can be used to recreate this element at a later point in time.
        /// </summary>
        /// <param name="intfc">The instrument for which the revivable is needed</param>
        /// <returns></returns>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            var retRecord = new InterfaceDataRecord(intfc.PersistentId);

            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, retRecord);
                retRecord.AddProperty("AgentName", AgentId);
                retRecord.AddProperty("VisaIntfType", VisaIntfTypeString);
            }

            var thisType = intfc as ModelInterfaceGpibNi488;
            if (thisType != null)
            {
                retRecord.AddProperty("BoardNumber", thisType.NiBoardNumber.ToString());
                retRecord.AddProperty("BusAddress", thisType.NiBusAddress.ToString());
                retRecord.AddProperty("SystemController", thisType.NiSystemController.ToString());
                retRecord.AddProperty("StartWithRENTrue", thisType.NiStartWithRENTrue.ToString());
                retRecord.AddProperty("IrqLoopDelay", thisType.NiIrqLoopDelay.ToString());
                retRecord.AddProperty("IopenTimeout", thisType.NiIopenTimeout.ToString());
                retRecord.AddProperty("IcloseDelay", thisType.NiIcloseDelay.ToString());
            }

            return retRecord;
        }

        /// <summary>
        /// This method will be called anytime that we need to create a data structure that 
        /// can be used to recreate this element at a later point in time.
        /// </summary>
        /// <param name="device">The instrument for which the revivable is needed</param>
        /// <returns></returns>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            var retRecord = new DeviceDataRecord(device.ParentId);

            if (device as ModelDeviceGpib != null)
            {
                AddCommonDevicePropertiesAsNVPairs(device, retRecord);
                retRecord.AddProperty("AgentName", AgentId);

                var thisType = device as ModelDeviceGpib;
                if (thisType != null)
                {
                    retRecord.AddProperty("PrimaryAddress", thisType.PrimaryAddress.ToString());
                    retRecord.AddProperty("SecondaryAddress", thisType.SecondaryAddress.ToString());
                }
            }

            return retRecord;
        }
        #endregion
   
        #region Agent <==> Model checking

        /// <summary>
        /// This method should return the relevant portion of the model that is of interest to this agent.  If
        /// the interfaces on this system must match the interfaces in the model, this agent should return
        /// those interfaces from this method.
        /// </summary>
        /// <param name="model">The model to autoconfigure</param>
        /// <returns>The agent-maintained portion of the model, stripped down to interfaces only.</returns>
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            string methodName = LogUtils.MethodName(this);
            List<ModelInterface> retList = new List<ModelInterface>();
            ModelInterface[] unconfiguredInterfaces = GetUnconfiguredInterfaces(model);

            foreach (ModelInterface iface in unconfiguredInterfaces)
            {
                var niIface = iface as ModelInterfaceGpibNi488;
                if (niIface != null)
                {
                    int boardNum = niIface.NiBoardNumber;
                    string niBoardName = string.Format("GPIB{0}", boardNum);
                    iface.Dirty = true;
                    iface.LogicalUnit = (32 + boardNum).ToString();
                    iface.VisaInterfaceId = niBoardName;
                    iface.SiclInterfaceId = string.Format("gpib{0}", boardNum);
                    retList.Add(iface);
                    RenameConflictingInterface(model, iface, niBoardName);
                }
            }

            return retList.ToArray();
        }

        /// <summary>
        /// Checks for an existing interface already using the supplied new interface's name.
        /// If found renames the old interface and records the details for use in a Persistent Model Adaptation.
        /// </summary>
        /// <param name="model">The model to search</param>
        /// <param name="newInterface">The new interface element</param>
        /// <param name="niBoardName">The VisaInterfaceId the new interface would ordinarily get</param>
        private void RenameConflictingInterface(AceModelRestricted model, ModelInterface newInterface, string niBoardName)
        {
            // Search for existing interface currently occupying the new interface's
            // name.If found, rename the old interface and use model adaptation to record
            // the details.
            ModelInterface existingInterface = null;

            existingInterface = model.FindElementByVisaName(niBoardName) as ModelInterface;
            if (existingInterface != null)
            {
                newInterface.SpecialHandlingNeedToClaimVisaIdInUse = true;
                newInterface.SpecialHandlingPersistentIdOfConflictWinner = newInterface.PersistentId;
                newInterface.SpecialHandlingPersistentIdOfConflictLoser = existingInterface.PersistentId;
                if (_log != null)
                {
                    string msg =
                        string.Format("Conflicting interface was found for new NI interface that needs to be at {0}. The existing interface will be renamed.",
                                      newInterface.VisaInterfaceId);
                    _log.Message(msg, LogUtils.MethodName(this));
                }
            }
        }

        /// <summary>
        /// This method should return the portion of the(system-second) model that are NOT
        /// already part of the model.
        /// </summary>
        /// <param name="model">The model to check</param>
        /// <returns>Any interfaces that should be added to the model</returns>
        private ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model)
        {
            string methodName = LogUtils.MethodName(this);
            var retList = new List<ModelInterface>();
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);

            if (hw != null && model != null)
            {
                hw.InitializeDll();
                ModelElement[] interfaceObjects = model.GetInterfacesOfVisaType(GetVisaIntfTypeString());
                ModelInterface[] systemInterfaces = hw.GetAvailableInterfaces();

                foreach (ModelInterface iface in systemInterfaces)
                {
                    ModelInterfaceGpibNi488 castIface = iface as ModelInterfaceGpibNi488;

                    // now take a look through our collection of interfaces and see if
                    // this one is already defined.
                    bool unconfigured = false;
                    foreach (ModelElement modelIoObject in interfaceObjects)
                    {
                        ModelInterfaceGpibNi488 castModelIface = modelIoObject as ModelInterfaceGpibNi488;
                        if (castModelIface != null && castModelIface.AgentName == castIface.AgentName
                            && castModelIface.IsEquivalent(castIface))
                        {
                            unconfigured = true;
                            break;
                        }
                    }

                    if (!unconfigured)
                    {
                        retList.Add(iface);
                    }
                }

                hw.UninitializeDll();
            }

            return retList.ToArray();
        }
        #endregion

        #region IVerifyStrategy members
        /// <summary>
        /// This method should update the passed in element with the most current information about this
        /// instrument on the system.  It is not necessary to clone this element, as this method is to 
        /// be used with the element being changed.  Note that a ModelElement is passed in and must be
        /// cast to the appropriate type.  If this element is the wrong type for this agent, return
        /// either a null, or a cloned element where Failed==true and a description of the failure is
        /// placed in FailedReason.
        /// </summary>
        /// <param name="element">An instrument or interface to be verified</param>
        /// <param name="model">The element model for this system.  This is a ModelView into the model</param>
        /// <returns></returns>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            string methodName = LogUtils.MethodName(this);

            ModelElement retElement = element.MakeCopy();

            retElement.Verified = true;     // assume the element will be verified
            retElement.Failed = true;       // assume that it will fail verification

            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);

            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(retElement);
                hw.UninitializeDll();
            }

            if (retElement.Failed)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1} is not present.", methodName, retElement.VisaName));
                }
            }
            else if (retElement as ModelInterfaceGpibNi488 != null)
            {
                // an interface needs nothing beyond the hardware verification
            }
            else if (retElement as ModelDeviceGpib != null)
            {
                var deviceElem = retElement as ModelDeviceGpib;
                ModelInterfaceGpibNi488 parentInterface = null;
                ModelElement parentElem = model.GetParent(element);

                if (parentElem != null)
                {
                    parentInterface = parentElem as ModelInterfaceGpibNi488;
                }

                if (parentInterface != null)
                {
                    deviceElem.LastKnownParentVisaName = parentInterface.VisaName;
                    deviceElem.LastKnownParentSiclInterfaceId = parentInterface.SiclInterfaceId;

                    bool deviceNeedsIdnQuery = true;

                    // check if this device might already be in our model.  This
                    // can happen when a profile is being loaded.  If we find a
                    // match, just update the existing device.
                    var modelDeviceObject = (ModelDevice)model.FindElementByVisaName(deviceElem.VisaName);
                    if (modelDeviceObject != null)
                    {
                        if (!string.IsNullOrEmpty(modelDeviceObject.FirmwareRevision))
                        {
                            // we did a Load.  copy the Idn query results from the existing device
                            deviceNeedsIdnQuery = false;

                            deviceElem.Failed = false;
                            deviceElem.Manufacturer = modelDeviceObject.Manufacturer;
                            deviceElem.ModelNumber = modelDeviceObject.ModelNumber;
                            deviceElem.SerialNumber = modelDeviceObject.SerialNumber;
                            deviceElem.FirmwareRevision = modelDeviceObject.FirmwareRevision;
                            deviceElem.FailedReason = string.Empty;
                            deviceElem.WarningReason = string.Empty;
                            deviceElem.Warning = false;
                        }
                    }
                    else
                    {
                        if (_log != null)
                        {
                            _log.Message(string.Format("{0}: {1} is not yet in model", methodName, retElement.VisaName));
                        }
                    }

                    // if the device has open sessions, no need to query it
                    if (deviceElem.OpenSessionCount > 0)
                    {
                        deviceNeedsIdnQuery = false;
                        deviceElem.Failed = false;
                        if (_log != null)
                        {
                            _log.Message(string.Format("{0}: {1} is verified because it has {2} open session(s).", methodName, deviceElem.VisaName, deviceElem.OpenSessionCount));
                        }
                    }

                    if (deviceNeedsIdnQuery)
                    {
                        // if we didn't find this device in the model, we need to ask it IDN stuff
                        if (deviceElem.AutoIdentify)
                        {
                            DeviceIdentifyingData queryResults = new DeviceIdentifyingData();

                            // this will update whether it failed or not if it needs to be done but times out
                            if (SynchronousIoMode)
                            {
                                GetDeviceAttributes(deviceElem, queryResults);
                            }
                            else
                            {
                                GetDeviceAttributesTimed(deviceElem, queryResults, AsynchronousIoTimeoutMilliseconds);
                            }

                            // fill in the query results
                            deviceElem.Manufacturer = queryResults.Manufacturer;
                            deviceElem.ModelNumber = queryResults.ModelNumber;
                            deviceElem.SerialNumber = queryResults.SerialNumber;
                            deviceElem.FirmwareRevision = queryResults.FirmwareRevision;
                            deviceElem.FailedReason = queryResults.FailedReason;
                            deviceElem.WarningReason = queryResults.WarningReason;
                            deviceElem.Failed = !(String.IsNullOrEmpty(queryResults.FailedReason));
                            deviceElem.Warning = !(String.IsNullOrEmpty(queryResults.WarningReason));
                        }
                    }
                }
                else
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: {1}: no parent interface", methodName, retElement.VisaName));
                    }
                    deviceElem.Failed = true;
                    deviceElem.FailedReason = "No parent interface was found for this device.";
                }
            }
            else
            {
                retElement.FailedReason = "This is not a valid element for this agent.";
                if (_log != null)
                {
                    _log.Error(retElement.FailedReason, methodName);
                }
            }

            return retElement;
        }

        private void GetDeviceAttributesTimed(ModelDeviceGpib specificDevice, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            string methodName = LogUtils.MethodName(this);
            string visaAddress = specificDevice.VisaName;

            var getAttributes = new Thread(() =>
                {
                    string loc_methodName = LogUtils.MethodName(this);
                    try
                    {
                        GetDeviceAttributes(specificDevice, deviceData);
                    }
                    catch (ThreadInterruptedException)
                    {
                        deviceData.FailedReason = "Thread interrupted while getting device attributes";
                        if (_log != null)
                        {
                            _log.Error(string.Format("ThreadInterruptException while processing {0}", visaAddress), loc_methodName);
                        }
                    }
                });

            var sw = new Stopwatch();
            sw.Restart();
            // mark the thread as background, so it will go away when we complete
            getAttributes.IsBackground = true;
            getAttributes.Start();
            if (!getAttributes.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout while getting device attributes";
                if (_log != null)
                {
                    _log.Error(string.Format("Timeout while getting device attributes of {0}", visaAddress), methodName);
                }
            }
            sw.Stop();

            if (deviceData.FailedReason == string.Empty)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} IDN = {3}", methodName, sw.ElapsedMilliseconds, visaAddress, deviceData.IdnString));
                }
            }
            else
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} failed - {3}", methodName, sw.ElapsedMilliseconds, visaAddress, deviceData.FailedReason));
                }
            }

            if (deviceData.WarningReason != string.Empty)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} warning - {3}", methodName, sw.ElapsedMilliseconds, visaAddress, deviceData.WarningReason));
                }
            }
        }

        /// <summary>
        /// Gets the ID string values via VISA.
        /// </summary>
        /// <param name="specificDevice">The device element owning the VISA address to be queried.</param>
        /// <param name="deviceData">The DeviceIdentifyingData object to be populated.</param>
        private void GetDeviceAttributes(ModelDeviceGpib specificDevice, DeviceIdentifyingData deviceData)
        {
            string methodName = LogUtils.MethodName(this);
            int viStatus = (int)ViStatuses.VI_ERROR_IO;
            string visaAddress = specificDevice.VisaName;

            try
            {
                IIORemoteClientFactory factory = _container.Resolve<IIORemoteClientFactory>();
                IIORemoteClient sessions = factory.GetRemoteAgilentVisaClient();

                if (sessions != null)
                {
                    sessions.SetUseAgilentVisa(true);

                    int defaultRm;
                    viStatus = sessions.ViOpenDefaultRM(out defaultRm);

                    if (viStatus >= (int)ViStatuses.VI_SUCCESS)
                    {
                        int hVisaInstr;

                        viStatus = sessions.ViOpen(defaultRm, visaAddress, (int)ViAccessMode.VI_NULL, (int)ViValues.VI_TMO_IMMEDIATE, out hVisaInstr);

                        if (viStatus >= (int)ViStatuses.VI_SUCCESS)
                        {
                            // Set the timeout to 2 seconds.
                            ((IVisaIo)sessions).ViSetAttribute(hVisaInstr, (int)ViAttributes.VI_ATTR_TMO_VALUE, 2000);

                            bool needUnlock = false;
                            int hIntfcSession = 0;

                            StringBuilder accessingDeviceName = null;

                            if (specificDevice.SecondaryAddress != -1)
                            {
                                accessingDeviceName = new StringBuilder(256);
                                // lock the bus before talking to this device.
                                ModelInterfaceGpibNi488 iface = (ModelInterfaceGpibNi488)specificDevice.Parent;
                                string parentInterface = string.Format("{0}::INTFC", iface.VisaName);

                                viStatus = sessions.ViOpen(defaultRm, parentInterface, (int)ViAccessMode.VI_NULL, (int)ViValues.VI_TMO_IMMEDIATE, out hIntfcSession);
                                if (viStatus >= (int)ViStatuses.VI_SUCCESS)
                                {
                                    // Once the lock is held, ViUnlock must be called before returning.
                                    viStatus = sessions.ViLock(hIntfcSession, (int)ViLockModes.VI_SHARED_LOCK, 5000, string.Empty, ref accessingDeviceName);
                                    if (viStatus >= (int)ViStatuses.VI_SUCCESS)
                                    {
                                        needUnlock = true;
                                    }
                                    else if (_log != null)
                                    {
                                        _log.Message(string.Format("{0}: ViLock({1}) ERROR: {2}", methodName, iface.VisaName, VisaBase.StatusToString(viStatus)));
                                    }
                                }
                                else if (_log != null)
                                {
                                    _log.Message(string.Format("{0}: ViOpen({1}) ERROR: {2}", methodName, iface.VisaName, VisaBase.StatusToString(viStatus)));
                                }
                            }

                            try
                            {
                                deviceData.ReadAndParseIdnStringData(sessions, hVisaInstr, visaAddress, false, 5000, accessingDeviceName);
                            }
                            catch
                            {
                                sessions.ViClose(hVisaInstr);
                                if (needUnlock)
                                {
                                    sessions.ViUnlock(hIntfcSession);
                                }
                                if (hIntfcSession > 0)
                                {
                                    sessions.ViClose(hIntfcSession);
                                }
                                sessions.ViClose(defaultRm);
                                factory.UngetRemoteClient(sessions);
                                throw;
                            }

                            sessions.ViClose(hVisaInstr);

                            if (needUnlock)
                            {
                                sessions.ViUnlock(hIntfcSession);
                            }

                            if (hIntfcSession > 0)
                            {
                                sessions.ViClose(hIntfcSession);
                            }

                            if (!string.IsNullOrEmpty(deviceData.Manufacturer) && string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                // Some IDN strings come without a firmware revision.  Since it is at
                                // least an instrument, we'll fill in a '<unknown>' string for this section of the IDN.
                                deviceData.FirmwareRevision = "<unknown>";
                            }
                        }
                        else
                        {
                            if (_log != null)
                            {
                                _log.Message(string.Format("{0}: viOpen({1}) ERROR", methodName, visaAddress));
                            }
                            deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(viStatus);
                        }
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(viStatus);
                    }

                    sessions.ViClose(defaultRm);
                }

                factory.UngetRemoteClient(sessions);
            }
            catch (Exception ex)
            {
                deviceData.FailedReason = string.Format("{0} threw an exception: {1}", methodName, ex);
            }
        }
        #endregion
        #region IManuallyAdd Members


        /// <summary>
        /// Returns a list of all devices that can be manually added to the model under this IO type.
        /// </summary>
        /// <param name="model">current model</param>
        /// <returns>list of device names which can be manually added</returns>
        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            // For GPIB, we never allow users to manually add new devices.  Discovery will
            // handle finding them, and then they can be manually edited if need be.
            return new List<string>();
        }

        /// <summary>
        /// Constructs the list of parameters for a manually addable element.
        /// </summary>
        /// <param name="deviceName">name of manually addable device to provide parameters</param>
        /// <param name="model">current model</param>
        /// <returns>definition of parameters required to add deviceName</returns>
        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            // For GPIB, we never allow users to manually add new devices.  Discovery will
            // handle finding them, and then they can be manually edited if need be.
            // Since this strategy should never be called, we'll return an empty array map.
            return new ArgMap();
        }

        /// <summary>
        /// Given a name and a set of parameters with values, construct a GROS element representing those.
        /// </summary>
        /// <param name="name">The name of the element to construct</param>
        /// <param name="parameters">The parameters for the element which may be manually configured</param>
        /// <param name="model">The current model</param>
        /// <returns>The newly constructed element, or null if construction failed</returns>
        public ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model)
        {
            string ifaceName = "488.2 GPIB interface";
            string deviceName = "GPIB instrument";

            ModelElement element = null;

            IEnumerable names = ArgMap.DeepNames(parameters);
            string persId = parameters.GetString("PersistentId", string.Empty);

            if (name.StartsWith(ifaceName,
                  StringComparison.InvariantCultureIgnoreCase))
            {
                var rec = new InterfaceDataRecord(persId);
                foreach (object item in names)
                {
                    string nm = item as string;
                    if (nm != null)
                    {
                        rec.AddProperty(nm, parameters.GetString(nm, null));
                    }
                }
                element = ReconstituteInterface(rec);
            }
            else if (name.StartsWith(deviceName,
                        StringComparison.InvariantCultureIgnoreCase))
            {
                var rec = new DeviceDataRecord(persId);
                foreach (object item in names)
                {
                    string nm = item as string;
                    if (nm != null)
                    {
                        rec.AddProperty(nm, parameters.GetString(nm, null));
                    }
                }
                element = ReconstituteDevice(rec);
            }
            else
            {
                if (_log != null)
                {
                    _log.Error(string.Format("Don't know how to construct '{0}'", name), LogUtils.MethodName(this, 1));
                }
            }

            return element;
        }
        #endregion

        #region IManuallyEdit Members

        /// <summary>
        /// Returns a list of all devices that can be manually edited under this IO type.
        /// </summary>
        /// <param name="model">current model</param>
        /// <returns>list of device names which can be manually edited</returns>
        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            // For GPIB, we only allow users to manually edit the interfaces.
            var editable = new List<string>();

            // add GPIB interfaces
            List<string> gpibIfaces = model.GetInterfaces()
                                           .Where(e => e is ModelInterfaceGpibNi488)
                                           .Select(e => string.Format("{0} {1}", "488.2 GPIB interface", e.VisaName))
                                           .ToList();
            editable.AddRange(gpibIfaces);

            return editable;
        }

        public ArgMap GetEditableParameters(string editName, AceModelRestricted model)
        {
            var editParams = new ArgMap();

            // For GPIB, we only allow users to manually edit the interfaces.  Find the
            // interface and return the editable parameters for it.
            ModelInterfaceGpibNi488 thisIfaceObj = null;

            string ifaceDefName = string.Empty;
            if (editName.StartsWith("488.2 GPIB interface",
                  StringComparison.InvariantCultureIgnoreCase))
            {
                ifaceDefName = editName.Replace("488.2 GPIB interface", string.Empty).Trim();
                ModelElement okay = model.FindElementByVisaName(ifaceDefName);

                if (okay != null)
                {
                    thisIfaceObj = okay as ModelInterfaceGpibNi488;
                    List<Tuple<int,int>> usedGpibAddresses = GetUsedGpibAddresses(thisIfaceObj, model);
                    editParams = ApiRepresentationGpibNi488.MakeInterfaceParameters(this, (ModelInterfaceGpibNi488)okay, usedGpibAddresses);
                }
            }
            else
            {
                if (_log != null)
                {
                    _log.Error(string.Format("Don't know how to edit '{0}'", editName), LogUtils.MethodName(this, 1));
                }
            }

            return editParams;
        }

        #endregion

        #region IDeleteElement Members

        public List<ModelElement> DeleteDevice(string name, AceModelRestricted model)
        {
            return DefaultDeleteAction.DefaultDeleteDevice(name, model);
        }

        #endregion

        #region IPreRefresh Members

        /// <summary>
        /// Allow this IO agent to request an autoconfig before the model is returned
        /// to the view layer
        /// </summary>
        /// <param name="model">The current model</param>
        public void DoPreRefresh(AceModelRestricted model)
        {
            if (_container != null)             // no IRequestService during testing
            {
                if (_container.IsRegistered<IRequestService>())
                {
                    IRequestService irs = _container.Resolve<IRequestService>();
                    irs.RequestAutoConfig(this);
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Determines a list of addresses presently used for a specified interface.  This will also
        /// include the Board address of the interface itself, which should never be used as an
        /// address for a device.
        /// </summary>
        /// <param name="thisInterface">The interface to look at</param>
        /// <param name="model">The current system model</param>
        /// <returns>A list of tuples containing all used addresses</returns>
        private List<Tuple<int, int>> GetUsedGpibAddresses(ModelElement thisInterface, AceModelRestricted model)
        {
            var addresses = new List<Tuple<int, int>>();

            if (thisInterface == null)
            {
                return addresses;
            }
            
            ModelElement[] elements = model.GetChildren(thisInterface);

            foreach (ModelElement element in elements)
            {
                if (element is ModelDeviceGpib)
                {
                    var dev = element as ModelDeviceGpib;
                    var tup = new Tuple<int, int>(dev.PrimaryAddress, dev.SecondaryAddress);
                    addresses.Add(tup);
                }
            }

            var gpibIntfc = thisInterface as ModelInterfaceGpibNi488;
            if (gpibIntfc != null)
            {
                // The GPIB interface itself can't also be a device.  Place it on the list too.
                var tup = new Tuple<int, int>(gpibIntfc.NiBusAddress, -1);
                addresses.Add(tup);
            }

            return addresses;
        }

        #endregion
    }
}
