/*
 * Implements a PXI I/O agent that registers itself in a Unity container as a Prism module and
 * serves discovery, verification, auto-configuration and persistence of PXI interfaces and
 * devices. Initialize registers this one object under its agent ID for each agent interface, and
 * adds a container-managed hardware configuration object under the same ID if none is registered
 * yet. Later calls resolve that object and wrap their hardware queries between InitializeDll and
 * UninitializeDll. Discovery compares what the hardware reports with the model's children and
 * returns copies of found elements plus Failed copies of missing ones. The Reconstitute and Create
 * methods convert model elements to and from name/value records, and a record Type of "VisaIntf"
 * marks a chassis.
 */
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentPxi
{
    /// <summary>
    /// Module forPxi agent containing both io processing and configuration capabilities
    /// </summary>
    public class IoAgentModulePxi : IoAgentBase, IBasicAgent, IModule, IPreRefresh, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd
    {
        /// <summary>
        /// set to true, the very first time, to avoid bouncing PXIRM.
        /// </summary>
        static bool startup = true;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="container">IUnityContainer</param>
        public IoAgentModulePxi(IUnityContainer container)
            : base()
        {
            // DoDiscovery, DoVerify and GetUnconfiguredInterfaces resolve from this container
            // without a null check, so they need a non-null container and a prior Initialize call.
            _container = container;
            // Asynchronous I/O is the default mode, and its timeout of 10000 ms is 10 seconds.
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// Returns the Agent ID
        /// </summary>
        /// <returns>Agent ID</returns>
        public static string GetAgentId()
        {
            // This ID serves as AgentId and AgentName, as the container registration name and as
            // the AgentName written into every record. The PXI model element constructors also
            // copy it into their AgentName. Records saved under a different ID would fail
            // CanReconstituteThis.
            string agentId = "IoAgentPxi";
            return agentId;
        }

        /// <summary>
        /// Returns the TuLIPDriver Name
        /// </summary>
        /// <returns>TuLIPDriver Name</returns>
        public static string GetTulipDriverName()
        {
            // CanReconstituteThis(InterfaceDataRecord) compares this name with the record's
            // "Interface" value, and ModelInterfacePxi copies it into TulipDriverName.
            string tlDriverName = "agpxi";
            return tlDriverName;
        }

        /// <summary>
        /// Returns the VisaInterfaceTypeString value
        /// </summary>
        /// <returns>VisaInterfaceTypeString value</returns>
        public static string GetVisaIntfTypeString()
        {
            // CreateInterfaceRepresentation writes this string as the record's "VisaIntfType"
            // property.
            string visaIntfTypeString = VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.PXI);
            return visaIntfTypeString;
        }

        /// <summary>
        /// Returns the EnableExportDefault value
        /// </summary>
        /// <returns>EnableExportDefault value</returns>
        public static bool GetEnableExportDefault()
        {
            bool enableExportDefault = false;
            return enableExportDefault;            
        }

        /// <summary>
        /// Return the Auto Config Priority 
        /// </summary>
        /// <returns>Auto Config Priority</returns>
        public static int GetAutoConfigPriority()
        {
            return 700;
        }

        #region IBasicAgent members

        /// <summary>
        /// Gets synchronous Io mode
        /// </summary>
        public bool SynchronousIoMode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets asynchronous Io timeout measured in milliseconds
        /// </summary>
        public int AsynchronousIoTimeoutMilliseconds
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the Agent Id
        /// </summary>
        public string AgentId
        {
            get
            {
                // AgentId and AgentName return the same ID. Initialize registers under AgentId
                // while discovery, verify and auto-config resolve by AgentName, and those lookups
                // meet only because the two are equal.
                return GetAgentId();
            }
        }

        #endregion IBasicAgent members

        #region IModule members

        /// <summary>
        /// Initializes the module
        /// </summary>
        public void Initialize()
        {
            // With no container, Initialize registers nothing and returns.
            if (_container == null)
            {
                return;
            }

            // The log is optional and _log stays null without an IAceLog registration, which is
            // why every log call in this class checks it for null first.
            if (_container.IsRegistered<IAceLog>())
            {
                _log = _container.Resolve<IAceLog>();
            }

            // Each shared service is registered only when absent, so an earlier registration wins.
            // A transient lifetime gives a new object on each Resolve.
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

            // This named registration has a container-controlled lifetime, so each Resolve by this
            // name returns one shared HwConfigPxi. Discovery, verify and auto-config therefore
            // share its InitializeDll/UninitializeDll state. A registration already present under
            // this name is kept.
            if (!_container.IsRegistered<IConfigDll>(this.AgentId))
            {
                _container.RegisterType<IConfigDll, HwConfigPxi>(this.AgentId, new ContainerControlledLifetimeManager());
            }

            // The same object goes in under the agent ID for six interfaces, so a named lookup of
            // any of them returns this instance.
            _container.RegisterInstance<IBasicAgent>(this.AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IPreRefresh>(this.AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IDiscoveryStrategy>(this.AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IInterfaceAgent>(this.AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IVerifyStrategy>(this.AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IManuallyAdd>(this.AgentId, this, new ContainerControlledLifetimeManager());

                  // set up the background process - if there is an IRequestService available

            if (!_container.IsRegistered<IDiscoveryBackgroundProcess>(this.AgentId)
                && _container.IsRegistered<IRequestService>())
            {
                // The IConfigDll registration above must come first, because it is resolved here
                // for the background process. This block runs only when no background process is
                // registered for this agent and an IRequestService exists.
                IAppConfig config = _container.Resolve<IAppConfig>();
                IConfigDll hwconfig = _container.Resolve<IConfigDll>(AgentId);
                IRequestService iServ = _container.Resolve<IRequestService>();
                var bp = new BackgroundProcessPxi(iServ, hwconfig, this, _log);
                // Registered under AgentName, which equals the AgentId used in the IsRegistered
                // check above, so a second Initialize call skips this block.
                _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentName, bp, new ContainerControlledLifetimeManager());
            }
        }

        #endregion IModule members

        #region IPreRefresh members

        /// <summary>
        /// Handle the Pre Refresh
        /// Restart PXIRM, except on the very first call.
        /// </summary>
        /// <param name="model">IModel value</param>
        public void DoPreRefresh(AceModelRestricted model)
        {
            // startup is static, so it is shared by every instance in the process. The first
            // DoPreRefresh call of any instance skips the restart, and every later call performs
            // it.
            if(startup)
            {
                if(_log != null)
                    _log.Message("Skipping PXI RM Restart on first start", LogUtils.MethodName(this));

                // Clearing the flag before returning makes the next call take the restart branch.
                startup = false;    // we are cooked the next time
                return;
            }
            else
            {
                try
                {
                    // Any exception from creating the restart object or from RequestEnumeration is
                    // caught and only logged, so DoPreRefresh never throws to its caller.
                    RestartAgilentPxiResourceManager rapxirm = new RestartAgilentPxiResourceManager(_log);
                    rapxirm.RequestEnumeration();
                    rapxirm = null;
                }
                catch (Exception exception)
                {
                    if (_log != null)
                    {
                        string s = string.Format("Unhandled Exception caught after requesting Agilent PXIRM restart.\n{0}", exception.Message);
                        _log.Error(s, MethodBase.GetCurrentMethod().Name);
                    }
                }
            }
        }

        #endregion IPreRefresh members

        #region IDiscoveryStrategy members

        /// <summary>
        /// Handle the DoDiscovery.
        /// </summary>
        /// <param name="discoveryRoot">discoveryRoot value</param>
        /// <param name="model">IModel value</param>
        /// <returns>List of ModelElement values</returns>
        public List<ModelElement> DoDiscovery(ModelElement discoveryRoot, AceModelRestricted model)
        {
            // The list stays empty when no IConfigDll resolves, and in that case no notification
            // is published.
            List<ModelElement> list = new List<ModelElement>();
            // The as-cast turns a null root, or one that is not a PXI interface, into null. That
            // selects discovery over every PXI interface in the model.
            ModelInterfacePxi modelInterface = discoveryRoot as ModelInterfacePxi;

            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                // Every hardware query below falls between this InitializeDll call and the
                // UninitializeDll call after the branch.
                hw.InitializeDll();

                // This list is fetched even when a root is given, although only the other branch
                // uses it.
                ModelElement[] interfaces = model.GetInterfacesOfVisaType(VisaInterfaceType.PXI);
                if (modelInterface == null)  // No discovery root was specified.
                {
                    // Find all possible interfaces
                    foreach (ModelElement m in interfaces)
                    {
                        // Each call appends to the same list, so the results of all interfaces are
                        // collected in model order.
                        InterfaceDoDiscovery(hw, m, model, list);
                    }
                }
                else  // Only look for interfaces of this type.
                {
                    InterfaceDoDiscovery(hw, modelInterface, model, list);
                }

                // The DLL is uninitialized after all interfaces are processed and before the
                // notification goes out.
                hw.UninitializeDll();

                // After each discovery that had hardware access, the "AcePxiDiscoveryPerformed"
                // notification is published with an empty argument map.
                var requestService = _container.Resolve<IPublishApiNotification>();
                requestService.PublishThis("AcePxiDiscoveryPerformed", new ArgMap());
            }

            return list;
        }

        #endregion IDiscoveryStrategy members

        /// <summary>
        /// Appends to list a copy of one PXI interface followed by its devices. Elements that are
        /// not ModelInterfacePxi add nothing. If the hardware reports the interface, its devices
        /// come from FindAndUpdateDevices; otherwise the interface and all its model children are
        /// added as Failed copies.
        /// </summary>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, AceModelRestricted model, List<ModelElement> list)
        {
            ModelInterfacePxi intfPxiModel = modelInterface as ModelInterfacePxi;
            if (intfPxiModel != null)
            {
                // Working on a copy keeps the model's own element unchanged when Failed is set or
                // the copy is returned.
                ModelInterfacePxi intf = (ModelInterfacePxi)intfPxiModel.MakeCopy();
                if (InterfaceIsPresent(hw, intf))
                {
                    if (_log != null)
                    {
                        string s = string.Format("{0}: finding devices on {1} interface ({2}).",
                            LogUtils.MethodName(this), modelInterface, intfPxiModel.VisaName);
                        _log.Message(s);
                    }

                    // The interface copy is added before its devices, so it comes before them in
                    // the list. FindAndUpdateDevices is then given the original model element,
                    // because model.GetChildren looks up children of the element stored in the
                    // model.
                    list.Add(intf);
                    // Query for the devices on the interface, then update Model
                    FindAndUpdateDevices(hw, list, intfPxiModel, model);
                }
                else
                {
                    if (_log != null)
                    {
                        string s = string.Format("{0}: {1} interface is not present.",
                            LogUtils.MethodName(this), modelInterface);
                        _log.Message(s);
                    }

                    // For an absent interface, its copy and a copy of each of its model children
                    // are marked Failed. For example, an interface with three children adds four
                    // Failed entries.
                    intf.Failed = true;
                    list.Add(intf);

                    ModelElement[] devices = model.GetChildren(modelInterface);
                    foreach (ModelElement e in devices)
                    {
                        ModelDevicePxi device = (ModelDevicePxi)e.MakeCopy();
                        device.Failed = true;
                        list.Add(device);
                    }
                }
            }
        }

        /// <summary>
        /// Merges the hardware's device list for one interface with the model's children. Reported
        /// devices are added as returned, and each model child with no equivalent reported device
        /// is added as a Failed copy. A null interface adds nothing.
        /// </summary>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, AceModelRestricted model)
        {
            if (interfaceElement == null)
            {
                return;
            }

            // The hardware result is copied into a list so it can be searched repeatedly and
            // appended with AddRange.
            List<ModelDevice> availableDevices = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));

            if (_log != null)
            {
                string s = string.Format("{0}: device count={1}",
                    LogUtils.MethodName(this), availableDevices.Count);
                _log.Message(s);
            }

            ModelElement[] modelDevices = model.GetChildren(interfaceElement);

            List<ModelElement> missingDevices = new List<ModelElement>();

            // For each model child, the reported devices are searched in turn with IsEquivalent.
            // For ModelDevicePxi, that also needs set and equal Bus, Device and Function and the
            // same AddressFormat. For example, model children A and B with reported A2 (equivalent
            // to A) and C add A2, then C, then a Failed copy of B.
            foreach (ModelElement m in modelDevices)
            {
                bool match = false;
                foreach (ModelDevice a in availableDevices)
                {
                    if (m.IsEquivalent(a))
                    {
                        match = true;
                        break;
                    }
                }

                if (!match)
                {
                    ModelElement missingDevice = m.MakeCopy();
                    missingDevice.Failed = true;
                    missingDevices.Add(missingDevice);
                }
            }

            // Reported devices come first, then the missing ones, and the reported ones never get
            // Failed set here.
            list.AddRange(availableDevices);
            list.AddRange(missingDevices);
        }


        /// <summary>
        /// The interface counts as present when any non-null interface reported by the hardware has
        /// the same AgentName. The interface number plays no part in the match.
        /// </summary>
        private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            bool present = false;

            ModelInterface[] availableInterfaces = hw.GetAvailableInterfaces();
            foreach (ModelInterface intf in availableInterfaces)
            {
                if (intf != null && modelInterface.AgentName == intf.AgentName)
                {
                    present = true;
                    break;
                }
            }

            // Only the logging depends on the element being a ModelInterfacePxi; the result does
            // not.
            ModelInterfacePxi pm = modelInterface as ModelInterfacePxi;
            if (pm != null)
            {
                string pr = "is present";
                if (!present)
                {
                    pr = "not present";
                }

                if (_log != null)
                {
                    string s = string.Format("{0}: {1} - {2}.", LogUtils.MethodName(this), pm, pr);
                    _log.Message(s);
                }
            }

            return present;
        }

        #region IIoAgent members

        /// <summary>
        /// Returns the Agent Name
        /// </summary>
        public string AgentName
        {
            get
            {
                return GetAgentId();
            }
        }


        /// <summary>
        /// Gets the Visa interface type string
        /// </summary>
        public string VisaIntfTypeString
        {
            get
            {
                return GetVisaIntfTypeString();
            }
        }

        /// <summary>
        /// Returns the Enable Export Default value
        /// </summary>
        public bool EnableExportDefault
        {
            get
            {
                return GetEnableExportDefault();
            }
        }

        /// <summary>
        /// Return the Auto Configure Priority 
        ///  [overriding the IIoAgent abstract member]
        /// </summary>
        public int AutoConfigurePriority
        {
            get
            {
                return GetAutoConfigPriority();
            }
        }


        /// <summary>
        /// [overriding the IIoAgent implementation in the ConfigurationAgent base class]
        /// </summary>
        /// <param name="raw">InterfaceDataRecord value</param>
        /// <returns>True or False</returns>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            // raw is used without a null check here; ReconstituteInterface checks for null before
            // calling.
            string intf = raw.GetString("Interface");
            string agentName = raw.GetString("AgentName");
            // An empty AgentName is treated as this agent. A record with Interface "agpxi" and no
            // agent name is accepted, while one naming another agent is rejected.
            if (agentName == String.Empty)
            {
                agentName = AgentId;
            }

            bool retbool = false;
            if ((agentName == AgentId) && (intf == GetTulipDriverName()))
            {
                retbool = true;
            }

            return retbool;
        }

        /// <summary>
        /// [overriding the IIoAgent implementation in the ConfigurationAgent base class]
        /// </summary>
        /// <param name="raw">DeviceDataRecord value</param>
        /// <returns>True or False</returns>
        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            // The device overload needs an exact AgentName match and a RecordType equal to the
            // ModelDevicePxi class name, and it has no empty-name fallback. A null record yields
            // false.
            bool ret = false;

            if (raw != null)
            {
                string recordType = raw.GetString("RecordType");
                string agentName = raw.GetString("AgentName");

                if (agentName == AgentId)
                {
                    if (recordType == _handledDeviceTypeName)
                    {
                        ret = true;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// [overriding the IIoAgent implementation in the ConfigurationAgent base class]
        /// </summary>
        /// <param name="raw">InterfaceDataRecord value</param>
        /// <returns>ModelInterface value</returns>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null)
            {
                return null;
            }

            if (!CanReconstituteThis(raw))
                return null;

            // Only the common interface properties are read into the new element.
            ModelInterfacePxi intf = new ModelInterfacePxi();
            ExtractCommonInterfacePropertiesFromNVPairs(raw, intf);

            // Dirty is cleared after extraction, so a reconstituted interface starts unmodified.
            intf.Dirty = false;

            return intf;
        }

        /// <summary>
        /// [overriding the IIoAgent implementation in the ConfigurationAgent base class]
        /// </summary>
        /// <param name="raw">DeviceDataRecord value</param>
        /// <returns>ModelDevice value</returns>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (raw == null)
            {
                return null;
            }

            if (!CanReconstituteThis(raw))
                return null;

            // "VisaIntf" is the Type that CreateDeviceRepresentation sets for a chassis. The keys
            // read here must stay in step with the keys written there.
            if (raw.Type == "VisaIntf")
            {
                ModelChassis chass = new ModelChassis();
                ExtractCommonDevicePropertiesFromNVPairs(raw, chass);
                chass.NumberOfSlots = raw.GetInt("SlotCount");
                chass.ChassisNumber = raw.GetInt("ChassisNumber");
                chass.SfpPath = raw.GetString("ChassisSfpPath");
                chass.ChassisTechnology = raw.GetString("ChassisTechnology");
                chass.ChassisType = raw.GetInt("ChassisType");
                chass.ParentNum = raw.GetInt("ChassisParent");
                chass.SlotList = raw.GetString("SlotList");
                chass.TriggerBusList = raw.GetString("TriggerBusList");
                chass.TriggerSlotList = raw.GetString("TriggerSlotList");
                chass.RawControllerAddress = raw.GetString("AddressInfo");
                chass.MACAddress = raw.GetString("MacAddress");
                chass.IsAgilentChassis = raw.GetInt("IsAgilentChassis");
                chass.PciBusSegmentList = raw.GetString("PciBusSegmentList");
                chass.PciBusNumberList = raw.GetString("PciBusNumberList");
                chass.Deletable = raw.GetInt("Deletable");

                return chass;
            }

            // Any other accepted record becomes a ModelDevicePxi. A missing numeric key reads as
            // -1, the same value ModelDevicePxi uses for an unset number. IsEquivalent never
            // matches a device whose Bus, Device or Function is unset.
            ModelDevicePxi dev = new ModelDevicePxi();
            ExtractCommonDevicePropertiesFromNVPairs(raw, dev);

            dev.Bus = raw.GetInt("BusNumber", -1);
            dev.Device = raw.GetInt("DeviceNumber", -1);
            dev.Function = raw.GetInt("FunctionNumber", -1);
            dev.ChassisNumber = raw.GetInt("ChassisNumber", -1);
            dev.SlotNumber = raw.GetInt("Slot", -1);
            dev.AddressFormat = raw.GetInt("AddressFormat", -1);

            return dev;
        }

        /// <summary>
        /// [overriding the IIoAgent implementation in the ConfigurationAgent base class]
        /// </summary>
        /// <param name="intfc">ModelInterface value</param>
        /// <returns>InterfaceDataRecord value</returns>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            // The record is keyed by the interface's PersistentId.
            InterfaceDataRecord newRecord = new InterfaceDataRecord(intfc.PersistentId);

            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, newRecord);

                // Writing AgentName lets CanReconstituteThis accept the record later.
                newRecord.AddProperty("AgentName", AgentId);
                newRecord.AddProperty("VisaIntfType", VisaIntfTypeString);
            }

            ModelInterfacePxi pintf = intfc as ModelInterfacePxi;
            if (pintf != null)
            {
                // The interface number is stored as a decimal string.
                newRecord.AddProperty("PxiInterfaceNumber", pintf.PxiInterfaceNumber.ToString());
            }

            return newRecord;
        }

        /// <summary>
        /// [overriding the IIoAgent implementation in the ConfigurationAgent base class]
        /// </summary>
        /// <param name="device">ModelDevice value</param>
        /// <returns>DeviceDataRecord value</returns>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            // Device records are keyed by the device's ParentId rather than by its own ID.
            DeviceDataRecord newRecord = new DeviceDataRecord(device.ParentId);

            AddCommonDevicePropertiesAsNVPairs(device, newRecord);
            newRecord.AddProperty("AgentName", AgentId);

            // The branch is chosen by the ElementType string. An element typed "Chassis" that is
            // not a ModelChassis, or any other device that is not a ModelDevicePxi, gets only the
            // common properties.
            if (device.ElementType == "Chassis")
            {
                ModelChassis chass = device as ModelChassis;
                if (chass != null)
                {
                    // Setting Type to "VisaIntf" is what routes this record to the chassis branch
                    // of ReconstituteDevice.
                    newRecord.Type = "VisaIntf";
                    newRecord.AddProperty("SlotCount", chass.NumberOfSlots.ToString());
                    newRecord.AddProperty("ChassisNumber", chass.ChassisNumber.ToString());
                    newRecord.AddProperty("ChassisSfpPath", chass.SfpPath);
                    newRecord.AddProperty("ChassisTechnology", chass.ChassisTechnology);
                    newRecord.AddProperty("ChassisType", chass.ChassisType.ToString());
                    newRecord.AddProperty("ChassisParent", chass.ParentNum.ToString());
                    newRecord.AddProperty("SlotList", chass.SlotList);
                    newRecord.AddProperty("TriggerBusList", chass.TriggerBusList);
                    newRecord.AddProperty("TriggerSlotList", chass.TriggerSlotList);
                    newRecord.AddProperty("AddressInfo", chass.RawControllerAddress);
                    newRecord.AddProperty("MacAddress", chass.MACAddress);
                    newRecord.AddProperty("IsAgilentChassis", chass.IsAgilentChassis.ToString());
                    newRecord.AddProperty("PciBusSegmentList", chass.PciBusSegmentList);
                    newRecord.AddProperty("PciBusNumberList", chass.PciBusNumberList);
                    newRecord.AddProperty("Deletable", chass.Deletable.ToString());
                }
            }
            else
            {
                ModelDevicePxi pxi = device as ModelDevicePxi;
                if (pxi != null)
                {
                    // These integers are written with ToString and read back with GetInt, with a
                    // default of -1.
                    newRecord.AddProperty("BusNumber", pxi.Bus.ToString());
                    newRecord.AddProperty("DeviceNumber", pxi.Device.ToString());
                    newRecord.AddProperty("FunctionNumber", pxi.Function.ToString());
                    newRecord.AddProperty("ChassisNumber", pxi.ChassisNumber.ToString());
                    newRecord.AddProperty("Slot", pxi.SlotNumber.ToString());
                    newRecord.AddProperty("AddressFormat", pxi.AddressFormat.ToString());
                }
            }

            return newRecord;
        }

        /// <summary>
        /// [overriding the IIoAgent implementation in the ConfigurationAgent base class]
        /// </summary>
        /// <param name="model">IModel value</param>
        /// <returns>ModelInterface value</returns>
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            List<ModelInterface> list = new List<ModelInterface>();

            // Only interfaces the hardware reports that are not matched in the model come back
            // here.
            ModelInterface[] unconfigured = GetUnconfiguredInterfaces(model);
            foreach (ModelInterface m in unconfigured)
            {
                // Every unconfigured interface is marked dirty and gets the same logical unit
                // "70", VISA ID "PXI0" and SICL ID "pxi0". For a ModelInterfacePxi, the
                // VisaInterfaceId setter strips the VISA type prefix and parses the rest into
                // PxiInterfaceNumber when it is an integer.
                m.Dirty = true;

                m.LogicalUnit = "70";

                m.VisaInterfaceId = "PXI0";
                m.SiclInterfaceId = "pxi0";

                list.Add(m);

                ModelInterfacePxi pxi = m as ModelInterfacePxi;
                if (pxi != null)
                {
                    if (_log != null)
                    {
                        string s = string.Format("{0}: adding {1} (visa_name={2}, lu={3})",
                            LogUtils.MethodName(this), pxi, pxi.VisaName, pxi.LogicalUnit);
                        _log.Message(s);
                    }
                }
            }

            if (_log != null)
            {
                string s = string.Format("{0}: returned count = {1}",
                    LogUtils.MethodName(this), list.Count);
                _log.Message(s);
            }

            // Each returned interface is logged again after the count.
            if (list.Count > 0)
            {
                foreach (ModelInterface m in list)
                {
                    if (_log != null)
                    {
                        string s = string.Format("{0}: interface {1}",
                            LogUtils.MethodName(this), m);
                        _log.Message(s);
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Gets Unconfigured Interfaces
        /// </summary>
        /// <param name="model">IModel value</param>
        /// <returns>ModelInterface array</returns>
        private ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model)
        {
            LogUtils.LogElements(_log, this, "Start calling GetUnconfiguredInterfaces(...)");

            List<ModelInterface> list = new List<ModelInterface>();

            // If the hardware configuration cannot be resolved, an empty array comes back without
            // touching hardware.
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw == null)
            {
                if (_log != null)
                {
                    string s = string.Format("{0}: {1}",
                        LogUtils.MethodName(this),
                        "_container failed to resolve IConfigDll for PXI agent");
                    _log.Message(s);
                }
                return list.ToArray();
            }

            // A null model also yields an empty array, and then the DLL is never initialized.
            if (model != null)
            {
                hw.InitializeDll();
                // Get all configured interfaces
                ModelElement[] configured = model.GetInterfaces();

                // Get all available interfaces
                ModelInterface[] available = hw.GetAvailableInterfaces();

                // An available interface is kept only if no configured PXI interface has the same
                // AgentName and is equivalent to it. ModelInterfacePxi.IsEquivalent compares only
                // AgentName, so one configured PXI interface marks every reported PXI interface as
                // already present.
                foreach (ModelInterface intf in available)
                {
                    ModelInterfacePxi asi = intf as ModelInterfacePxi;
                    if (intf != null)
                    {
                        if (_log != null)
                        {
                            string s = string.Format("{0}: {1}",
                                LogUtils.MethodName(this), asi.VisaName);
                            _log.Message(s);
                        }

                        bool found = false;
                        foreach (ModelElement c in configured)
                        {
                            ModelInterfacePxi csi = c as ModelInterfacePxi;
                            if (csi != null)
                            {
                                if (_log != null)
                                {
                                    string s = string.Format("{0}: configured visa_name={1}",
                                        LogUtils.MethodName(this), csi.VisaName);
                                    _log.Message(s);
                                }

                                if (csi.AgentName == asi.AgentName && csi.IsEquivalent(asi))
                                {
                                    if (_log != null)
                                    {
                                        string s = string.Format("{0}: already in model visa_name={1}",
                                            LogUtils.MethodName(this), asi.VisaName);
                                        _log.Message(s);
                                    }

                                    found = true;
                                    break;
                                }
                                else
                                {
                                    // This message is logged for each configured interface that
                                    // does not match. The interface is actually added only after
                                    // the loop, and only if nothing matched.
                                    if (_log != null)
                                    {
                                        string s = string.Format("{0}: adding visa_name={1}",
                                            LogUtils.MethodName(this), asi.VisaName);
                                        _log.Message(s);
                                    }
                                }
                            }
                        }

                        if (!found)
                        {
                            list.Add(intf);
                        }
                    }
                }
                // The DLL is uninitialized once all available interfaces have been compared.
                hw.UninitializeDll();
            }

            return list.ToArray();
        }

        #endregion IIoAgent members

        #region IVerifyStrategy members

        /// <summary>
        /// Handle DoVerify.
        /// </summary>
        /// <param name="element">element value</param>
        /// <param name="model">IModel value</param>
        /// <returns>Resulting ModelElement</returns>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            // The copy starts both verified and failed, and the caller's element is never changed.
            // Without an IConfigDll it is returned failed; otherwise VerifyElement decides the
            // outcome on the copy.
            ModelElement e = element.MakeCopy();
            e.Verified = true;
            e.Failed = true;

            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(e);
                hw.UninitializeDll();
            }

            return e;
        }

        #endregion IVerifyStrategy members

        #region IManuallyAdd members

        /// <summary>
        /// Handle GetManuallyAddableDevices.
        /// </summary>
        /// <param name="model">IModel value</param>
        /// <returns>IModel values</returns>
        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            // No device names are offered, so this agent exposes nothing for manual add.
            return new List<string>();
        }

        /// <summary>
        /// Handle GetManuallyAddParameters.
        /// </summary>
        /// <param name="deviceName">deviceName value</param>
        /// <param name="model">IModel value</param>
        /// <returns>IModel values</returns>
        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            // An empty parameter map is returned for any device name.
            return new ArgMap();
        }

        /// <summary>
        /// Handle ConstructElement.
        /// </summary>
        /// <param name="name">name value</param>
        /// <param name="parameters">parameters value</param>
        /// <param name="model">IModel value</param>
        /// <returns>ModelElement value</returns>
        public ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model)
        {
            // No element is constructed, whatever name or parameters are given.
            return null;
        }

        /// <summary>
        /// Handle GetManuallyEditableDevices.
        /// </summary>
        /// <param name="model">IModel value</param>
        /// <returns>Manually Editable Devices</returns>
        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            // No devices are listed as manually editable.
            return new List<string>();
        }

        /// <summary>
        /// Handle GetEditableParameters.
        /// </summary>
        /// <param name="editableElement">editableElement value</param>
        /// <param name="model">IModel value</param>
        /// <returns>Editable Parameters</returns>
        public ArgMap GetEditableParameters(string editableElement, AceModelRestricted model)
        {
            // An empty map is returned for any element name.
            ArgMap args = new ArgMap();

            return args;
        }

        /// <summary>
        /// Handle DeleteDevice
        /// </summary>
        /// <param name="name">name value</param>
        /// <param name="model">IModel value</param>
        /// <returns>List of ModelElement values</returns>
        public List<ModelElement> DeleteDevice(string name, AceModelRestricted model)
        {
            // Deleting by name returns an empty list of changed elements.
            return new List<ModelElement>();
        }

        /// <summary>
        /// Collects the ChassisNumber of each chassis in the model in model order, keeping
        /// duplicates.
        /// </summary>
        private List<int> GetUsedChassisNumbers(AceModelRestricted model)
        {
            List<int> numbers = new List<int>();

            ModelElement[] chassisList = model.GetChassis();
            foreach (ModelElement c in chassisList)
            {
                ModelChassis chass = (ModelChassis)c;
                if (chass != null)
                {
                    numbers.Add(chass.ChassisNumber);
                }
            }

            return numbers;
        }

        /// <summary>
        /// Set once in the constructor; its registrations and lookups tie all members of this agent
        /// together.
        /// </summary>
        private Microsoft.Practices.Unity.IUnityContainer _container;
        /// <summary>
        /// Stays null unless Initialize finds an IAceLog, so each use checks it for null first.
        /// </summary>
        private IAceLog _log;

        private readonly string _handledInterfaceTypeName = typeof(ModelInterfacePxi).Name;
        /// <summary>
        /// CanReconstituteThis(DeviceDataRecord) compares this class name with a record's
        /// "RecordType".
        /// </summary>
        private readonly string _handledDeviceTypeName = typeof(ModelDevicePxi).Name;

        #endregion IManuallyAdd members

    }

}
