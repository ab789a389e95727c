using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Public;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.RemoteAPI;
using Agilent.ACE2.Shared.Sdi;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentSdi
{
    /// <summary>
    /// This class is intended to provide the requisite functionality for communication with
    /// SDI-enabled instruments.
    /// </summary>
    /// <seealso cref="ICustomIoAgent"/>
    /// <seealso cref="ICustomRestrictedModelAccess"/>
    public class IoAgentModuleSdi : IoAgentBase, IBasicAgent, IModule, IDiscoveryStrategy
    , IVerifyStrategy, IInterfaceAgent, INonTraditionalAgent, IManuallyAdd
    , IDiscoveryBackgroundProcess, ICustomRestrictedModelAccess, INeedDataCommitNotification
    {
        public class SdiDataRecord:ICustomModelDataRecord
        {
            private bool IsInstrument()
            {
                return "Instrument".Equals(_dataRecord.GetString("ElementType"), StringComparison.InvariantCulture);
            }
            enum ElementProps
            {
                PersistentId,
                AgentName,
                VisaName,
                Failed,
                FailedReason,
                IsPxi
            }
            enum DeviceProps
            {
                Manufacturer,
                ModelNumber,
                SerialNumber,
                FirmwareRevision,
                InstrumentKey,
                Description,
                FavoriteConnection,
                ChassisNumber,
                SlotNumber,
                Bus,
                Device,
                Function,
                HostName,
                IpAddressString
            }
            private const string _sdiPropertyNamePrefix = "SDI";
            private ConfigDataRecord _dataRecord;
            private List<string> _devicePropNames = new List<string>();
            internal SdiDataRecord(ConfigDataRecord dataRecord)
            {
                _dataRecord = dataRecord;
                _devicePropNames.AddRange(Enum.GetNames(typeof(ElementProps)));
                _devicePropNames.AddRange(Enum.GetNames(typeof(DeviceProps)));
                var sdiProps = _dataRecord.GetAllPropertyNames().Where(n => n.StartsWith(_sdiPropertyNamePrefix, StringComparison.CurrentCultureIgnoreCase)).ToArray();
                _devicePropNames.AddRange(sdiProps);
            }

            internal ConfigDataRecord DataRecord { get { return _dataRecord; } }
            #region ICustomModelDataRecord
            public string Key
            {
                get { return _dataRecord.Key; }
            }

            public string AgentName
            {
                get { return _dataRecord.AgentName; }
            }

            public string Manufacturer
            {
                get { return _dataRecord.Properties["Manufacturer"]; }
            }

            public string ModelNumber
            {
                get { return _dataRecord.Properties["ModelNumber"]; }
            }

            public string SerialNumber
            {
                get { return _dataRecord.Properties["SerialNumber"]; }
            }
            public string GetString(string name)
            {
                var result = string.Empty;
                if (Contains(name))
                {
                    result = _dataRecord.Properties[name];
                }
                return result;
            }

            public int GetInt(string name)
            {
                var result = int.MinValue;
                var intValue = 0;
                if (Contains(name) && int.TryParse(_dataRecord.Properties[name],out intValue))
                {
                    result = intValue;
                }
                return result;
            }

            public double GetDouble(string name)
            {
                var result = double.NaN;
                var dblValue = 0.0;
                if (Contains(name) && double.TryParse(_dataRecord.Properties[name], out dblValue))
                {
                    result = dblValue;
                }
                return result;
            }

            public bool GetBool(string name)
            {
                var result = false;
                var boolValue = false;
                if (Contains(name) && Boolean.TryParse(_dataRecord.Properties[name], out boolValue))
                {
                    result = boolValue;
                }
                return result;
            }

            public bool Contains(string name)
            {
                var result = false;
                if (string.IsNullOrEmpty(name))
                {
                    return false;
                }
                if (IsInstrument())
                {
                    result = _devicePropNames.Contains(name);
                }
                if (!_dataRecord.GetAllPropertyNames().Contains(name))
                {
                    result = false;
                }

                return result;
            }

            public string[] GetNames()
            {
                if (IsInstrument())
                {
                    return _devicePropNames.ToArray();
                }
                return new string[0];
            }
            #endregion
        }
        private Microsoft.Practices.Unity.IUnityContainer _container;
        private IAceLog _log;
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceSdi).Name;
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceSdi).Name;
        private InterfaceIdManager _visaIdManager;
        private IRequestService _request;
        private ICustomIoAgent _customSdiAgent;
        private bool _doDiscoveryCalled;
        private const int _customConfigSyncIntervalMs = 500;

        private string _manuallyAddableDevicePrefix = string.Empty;
        private const string _manuallyAddableDeviceSuffix = " instrument";
        private List<string> _manuallyAddableViewNames = new List<string>();

        private const string _manuallyEditableDeviceInfix = " instrument ";

        /// <summary>
        /// Constructs instance of the SDI IO agent
        /// </summary>
        /// <param name="container">Unity container that holds all service types for this application</param>
        public IoAgentModuleSdi(Microsoft.Practices.Unity.IUnityContainer container)
        {
            _container = container;
        }


        /// <summary>
        ///  The ID of this IO agent.
        /// </summary>
        /// <returns>The AgentId constant.</returns>
        /// <remarks>This method allows this IO agent to run in multiple envionrments with possible different AgentId constants.</remarks>
        /// <seealso cref="AgentId"/>
        public static string GetAgentId()
        {
            return "IoAgentSdi";
        }
        
        /// <summary>
        /// which driver you can get the configuration information from?
        /// </summary>
        /// <returns>null, use direct SDI interface the instrument.</returns>

        public static string GetTulipDriverName()
        {
            return null;
        }


        /// <summary>
        /// Get this customized SDI agent
        /// </summary>
        public ICustomIoAgent CustomIoAgent
        {
            get { return _customSdiAgent; }
        }
        /// <summary>
        /// Customizes an SDI Agent with the information needed to
        /// support a compatible instrument in ACE 2
        /// </summary>
        /// <param name="sdiAgent">The SDI agent encapsulates
        /// the functionality for accessing or creating the model as
        /// well as performing other miscellaneous functionality.</param>
        public void Customize(ICustomIoAgent sdiAgent)
        {
            _customSdiAgent = sdiAgent;
            try
            {
                _customSdiAgent.InitializeModelAccess(this);
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.Error(String.Format("Custom agent threw {0}, error {1}", e.GetType().Name, e.Message), "IoAgentModuleSdi.Customize");
                }
            }
        }

        /// <summary>
        /// Gets the agent identifier.
        /// </summary>
        public string AgentId
        {
            get
            {
                var idToReturn = string.Empty;
                if (CustomIoAgent != null)
                {
                    try
                    {
                        idToReturn = CustomIoAgent.AgentId;
                    }
                    catch (Exception ex)
                    {
                        if (_log != null)
                        {
                            var msg = string.Format("Exception generated in IoAgentModuleSDI.AgentId: \n{0}", ex.Message);
                            _log.Error(msg, "IoAgentModuleSdi.AgentId");
                        }
                        idToReturn = GetAgentId();
                    }
                }
                else
                {
                    return GetAgentId();
                }
                return idToReturn;
            }
        }
        /// <summary>
        /// Initializes the IO agent using the infrastructure registered services to this class's instance of unity container.
        /// </summary>
        public void Initialize()
        {
            if (_container == null)
            {
                return;
            }
            if (_container.IsRegistered<InterfaceIdManager>("VISAInterfaceIds"))
            {
                _visaIdManager = _container.Resolve<InterfaceIdManager>("VISAInterfaceIds");
            }
            if (_container.IsRegistered<IAceLog>())
            {
                _log = _container.Resolve<IAceLog>();
            }
            if (_container.IsRegistered<IRequestService>())
            {
                _request = _container.Resolve<IRequestService>();
            }
            if (_customSdiAgent == null)
            {
                if (_log != null)
                {
                    _log.Message("No Custom Agent specified: agent interfaces not registered.", "IoAgentModuleSdi.Initialize");
                }
                return;
            }
            try
            {
                if (_container.IsRegistered<IBasicAgent>(AgentId))
                {
                    if (_log != null)
                    {
                        _log.Error(string.Format("Agent {0} is already registered.", AgentId), "IoAgentModuleSdi.Initialize");
                    }
                    return;
                }
                ICustomConfig customConfigAccessor = _customSdiAgent.ConfigAccessor;
                var sdiConfig = new HwConfigSdi(_log);
                sdiConfig.Customize(customConfigAccessor, AgentId, this);
                
                _container.RegisterInstance<IBasicAgent>(AgentId, this, new ContainerControlledLifetimeManager());
                _container.RegisterInstance<IDiscoveryStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
                _container.RegisterInstance<IInterfaceAgent>(AgentId, this, new ContainerControlledLifetimeManager());
                _container.RegisterInstance<INonTraditionalAgent>(AgentId, this, new ContainerControlledLifetimeManager());
                _container.RegisterInstance<IVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
                _container.RegisterInstance<IManuallyAdd>(AgentId, this, new ContainerControlledLifetimeManager());
                _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentId, this, new ContainerControlledLifetimeManager());
                _container.RegisterInstance<IConfigDll>(AgentId, sdiConfig, new ContainerControlledLifetimeManager());
                _container.RegisterInstance<INeedDataCommitNotification>(AgentId, this, new ContainerControlledLifetimeManager());                
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    var msg = String.Format("Exception caught in Initialize. This agent was not registered.\n{0}", ex.Message);
                    _log.Error(msg, "IoAgentModuleSdi.Initialize");
                }
            }
        }

        /// <summary>
        /// Performs discovery.  Records as many instruments which this IO agent can find.  Removes/marks as deleted records of instruments from the model that this agent did not find through discovery.  Adds/modifies/marks as updated records of instruments discovered which were not in the model in memory before discovery.
        /// </summary>
        /// <param name="discoveryRoot">The model node that represents the bus on which to search for instruments.  If this parameter is <c>null</c>, this IO agent will look to all known bus nodes for instrument records that it can discovery.</param>
        /// <param name="model">A reference to the in-memory model used by the other components of the ACE2.</param>
        /// <returns>All records (ModelElement objects) added, deleted, or modified which will have to be made persistent in the model object (physical as well in-memory).  If the list is empty, nothing changed in this IO agent's components which were modeled.  If this IO agent is no longer able to discovery anything, all records will be marked as deleted.</returns>

        public List<ModelElement> DoDiscovery(ModelElement discoveryRoot, AceModelRestricted model)
        {
            _doDiscoveryCalled = true;
            var msg = string.Format("DoDiscovery of {0}",
                discoveryRoot != null ? discoveryRoot.ToString() : "<null?");
            if (_log != null)
            {
                _log.Message(msg, LogUtils.MethodName(this));
            }
            var list = new List<ModelElement>();
            ModelInterfaceSdi discoveryRootInterface;
            try
            {
                 discoveryRootInterface = discoveryRoot as ModelInterfaceSdi;
                var sdiConfig = _container.Resolve<IConfigDll>(AgentName);
                if (sdiConfig != null)
                {
                    sdiConfig.InitializeDll();
                    try
                    {
                    var modelInterfaces = model.GetInterfaces().Where(i => i is ModelInterfaceSdi).Select(i => i as ModelInterfaceSdi).ToArray();
                    if (discoveryRootInterface == null)
                    {
                        foreach (var iface in modelInterfaces)
                        {
                            if (iface.AgentName.Equals(AgentId) || iface.AgentName.Equals("IoAgentSdi"))
                            {
                                InterfaceDoDiscovery(sdiConfig, iface, model, list);
                            }
                        }
                    }
                    else
                    {
                        InterfaceDoDiscovery(sdiConfig, discoveryRootInterface, model, list);
                    }             
                    }
                    finally
                    {
                        sdiConfig.UninitializeDll();
                    }
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    var message =
                        String.Format("Exception trapped in IoAgentModuleSDI.Dodiscovery:\n{0}", ex.Message);
                    _log.Error(message, "IoAgentModuleSdi.DoDiscovery");
                }
            }
            return list;
        }

        private void InterfaceDoDiscovery(IConfigDll sdiConfig, ModelElement modelInterface, AceModelRestricted model, List<ModelElement> list)
        {
            var ifc = modelInterface as ModelInterfaceSdi;
            if (ifc != null)
            {
                var copiedInterface = (ModelInterfaceSdi)ifc.MakeCopy();
                if (InterfaceIsPresent(sdiConfig, copiedInterface))
                {
                    list.Add(copiedInterface);
                    FindAndUpdateDevices(sdiConfig, list, ifc, model);
                }
                else
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: {1} interface is not present.", LogUtils.MethodName(this), modelInterface));
                    }
                    copiedInterface.Failed = true;
                    list.Add(copiedInterface);
                    var modelDevices = model.GetDevices();
                    foreach (var device in modelDevices)
                    {
                        if (device.ElementIsMyParent(copiedInterface))
                        {
                            var modelDevice = (ModelDeviceSdi)device.MakeCopy();
                            modelDevice.Failed = true;
                            list.Add(modelDevice);
                        }
                    }
                }
            }
        }

        private void FindAndUpdateDevices(IConfigDll sdiConfig, List<ModelElement> list, ModelInterface interfaceElement, AceModelRestricted model)
        {
            try
            {
                // Look for existing (old) models for this agent
                var oldDevices = (from e in model.GetElementsForAgent(AgentId)
                                  where e is ModelDeviceSdi
                                  select e.MakeCopy() as ModelDeviceSdi).ToList();

                // Get list of current and available devices
                var currentDevices = new List<ModelDevice>(sdiConfig.GetAvailableDevices(interfaceElement));

                if (_log != null)
                {
                    _log.Message(string.Format("{0}: device count={1}", "IoAgentModuleSdi.FindAndUpdateDevices", currentDevices.Count));
                }

                // Delete (mark as deleted) an old model if it is not found the current config
                foreach (ModelDeviceSdi oldDevice in oldDevices)
                {
                    bool found = false;
                    foreach (ModelDevice currentDevice in currentDevices)
                    {
                        if (currentDevice.IsEquivalent(oldDevice))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        oldDevice.Deleted = true;
                        list.Add(oldDevice);
                        if (_log != null)
                        {
                            _log.Message(string.Format("Deleting {0}; not in custom config.", oldDevice.VisaName), "IoAgentModuleSdi.FindAndUpdateDevices");
                        }
                    }
                }

                // Add any devices from the current config list that are not done already by the 
                // iteration above. Possibly, new devices were added that are not in the old 
                // device list.
                foreach (var device in currentDevices)
                {
                    device.Failed = false;
                    device.New = true;
                    device.Verified = true;
                    device.ParentId = interfaceElement.PersistentId;
                    device.Parent = interfaceElement;
                    list.Add(device);

                    if (_log != null)
                    {
                        _log.Message(string.Format("Addng/Updating {0}.", device.VisaName), "IoAgentModuleSdi.FindAndUpdateDevices");
                    }
                }

            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Error(string.Format("Caught discovery exception:\r\n  {0}", ex.ToString()), "IoAgentModuleSdi.FindAndUpdateDevices");
                }
            }
        }
        private bool InterfaceIsPresent(IConfigDll sdiConfig, ModelInterface modelInterface)
        {
            if (sdiConfig == null)
            {
                return false;
            }

            bool interfaceIsPresent = false;
            var ifaces = sdiConfig.GetAvailableInterfaces();
            foreach (var iface in ifaces)
            {
                if (modelInterface.AgentName == iface.AgentName)
                {
                    interfaceIsPresent = true;
                    break;
                }
            }
            return interfaceIsPresent;
        }

        #region IInterfaceAgent helpers
        /// <summary>
        /// Gets a string of the agents "name" surrounded by single qoutes (the name would traditionally be the IO agent companent's name).  This IO agent name should correspond to the AgentName property setting of the IInterfaceAgent this IO agent handles.
        /// </summary>
        public string AgentName
        {
            get
            {
                return AgentId;
            }
        }
        /// <summary>
        /// Gets a string that corresponds to the VISA Interface Type for the interface / communication bus that this IO agent's device components proivde.
        /// </summary>
        /// <value>The VISA interface type string.</value>
        /// <seealso cref="VisaInterfaceType"/>
        public string VisaIntfTypeString
        {
            get
            {
                return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.Software);
            }
        }
        /// <summary>
        /// Gets a Boolean indicating whether or not this IInterfaceAgent's devices support saving and reloading models.
        /// </summary>
        /// <remarks>
        /// When this value is <c>false</c> device-exported models cannot programmatically be disabled (or made
        /// not-visible).
        /// This value should determine if the IInterfaceAgent's devices's model can be saved and loaded back into the model (ACE 2).
        /// </remarks>
        public bool EnableExportDefault
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// This value is used to determine who gets asked CanReconstituteThis(...).  Lower values get asked before higher values.
        /// </summary>
        public int AutoConfigurePriority { get { return -1000; } }

        /// <summary>
        /// Determines if a the agent can reconstitute an interface record into an interface model element.
        /// </summary>
        /// <param name="raw">A data transport object representing a collection of key-value pairs for an interface.</param>
        /// <returns><c>true</c> if the agent will know how to reconstitute an interface -- <c>false</c> otherwise.</returns>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            var recType = raw.GetString("RecordType");
            var rawAgentName = raw.GetString("AgentName");
            var can = false;
            if (rawAgentName == AgentId && recType == _handledInterfaceTypeName && _customSdiAgent != null)
            {
                can = true;
            }
            return can;
        }
        /// <summary>
        /// Determines if a the agent can reconstitute a device record into an device model element.
        /// </summary>
        /// <param name="raw">A data transport object representing a collection of key-value pairs for an device.</param>
        /// <returns><c>true</c> if the agent will know how to reconstitute a device -- <c>false</c> otherwise.</returns>
        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            var recType = raw.GetString("RecordType");
            var rawAgentName = raw.GetString("AgentName");
            var can = false;
            if (rawAgentName == AgentId && (recType == _handledDeviceTypeName && _customSdiAgent != null))
            {
                can = true;
            }
            return can;
        }
        /// <summary>
        /// Reconstitutes (creates an instance of the model element to represent the data in the input parameter is valid) tan interface from an interface data record (DTO).
        /// </summary>
        /// <param name="raw">A data transport object representing a collection of key-value pairs for an interface.</param>
        /// <returns>A reference to an instance of a model element for the agent represented in the data transport object if it is valid.</returns>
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
            var intfc = new ModelInterfaceSdi();
            IoAgentBase.ExtractCommonInterfacePropertiesFromNVPairs(raw, intfc);
            ICustomInterface customInterface = null;
            intfc.Customize(customInterface, AgentId);
            intfc.Dirty = false;
            return intfc;
        }
        /// <summary>
        /// Reconstitutes (creates an instance of the model element to represent the data in the input parameter is valid) a device from a device data record (DTO).
        /// </summary>
        /// <param name="raw">A data transport object representing a collection of key-value pairs for a device.</param>
        /// <returns>A reference to an instance of a model element for the agent represented in the data transport object if it is valid.</returns>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstituteThis(raw))
            {
                return null;
            }
            var device = new ModelDeviceSdi();
            IoAgentBase.ExtractCommonDevicePropertiesFromNVPairs(raw, device);
            if (device.Parent == null && !string.IsNullOrEmpty(device.ParentId))
            {
                AceModelRestricted model = _container.Resolve<AceModelRestricted>();
                device.Parent = model.FindElementById(device.ParentId);
            }
            try
            {
                var customDevice = _customSdiAgent.CreateDevice(raw.Properties);
                device.Customize(customDevice, AgentId);
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Error(string.Format("Custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message), LogUtils.MethodName(this));
                }
            }
            return device;
        }
        /// <summary>
        /// Constructs either a interface DTO or device DTO from a model item.
        /// </summary>
        /// <param name="intfc">Interface to construct the representation for.</param>
        /// <returns>A DTO representing the interface model record in a package</returns>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }
            var interfaceDataRecord = new InterfaceDataRecord(intfc.PersistentId);
            if (intfc != null)
            {
                IoAgentBase.AddCommonInterfacePropertiesAsNVPairs(intfc, interfaceDataRecord);
                interfaceDataRecord.AddProperty("AgentName", AgentId);
                interfaceDataRecord.AddProperty("VisaIntfType", VisaIntfTypeString);
            }
            var sdiInterface = intfc as ModelInterfaceSdi;
            if (sdiInterface != null && sdiInterface.CustomInterface != null)
            {
                try
                {
                    var keys = sdiInterface.CustomInterface.RawProperties.Keys;
                    foreach (var key in keys)
                    {
                        if (!interfaceDataRecord.Properties.Keys.Contains(key))
                        {
                            interfaceDataRecord.AddProperty(key, sdiInterface.CustomInterface.RawProperties[key]);
                        }
                        else
                        {
                            if (_log != null)
                            {
                                _log.Error(string.Format("Custom key '{0}' is a duplicate property name.", key), LogUtils.MethodName(this));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_log != null)
                    {
                        _log.Error(string.Format("Custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message), LogUtils.MethodName(this));
                    }
                }
            }
            return interfaceDataRecord;
        }
        /// <summary>
        /// Constructs either a interface DTO or device DTO from a model item.
        /// </summary>
        /// <param name="device">Device to construct the representation for.</param>
        /// <returns>A DTO representing the device model record in a package</returns>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }
            var deviceDataRecord = new DeviceDataRecord(device.PersistentId);
            if (device is ModelDeviceSdi)
            {
                IoAgentBase.AddCommonDevicePropertiesAsNVPairs(device, deviceDataRecord);
                deviceDataRecord.AddProperty("AgentName", AgentId);
                var sdiInterface = device as ModelDeviceSdi;
                if (sdiInterface != null && sdiInterface.CustomDevice != null)
                {
                    try
                    {
                        deviceDataRecord.AddProperty("SdiViewName", sdiInterface.SdiViewName);
                        foreach (string key in sdiInterface.CustomDevice.RawProperties.Keys)
                        {
                            if (!deviceDataRecord.Properties.Keys.Contains(key))
                            {
                                deviceDataRecord.AddProperty(key, sdiInterface.CustomDevice.RawProperties[key]);
                            }
                            else
                            {
                                if (_log != null)
                                {
                                    _log.Error(String.Format("Custom key '{0}' is a duplicate property name.", key), LogUtils.MethodName(this));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (_log != null)
                        {
                            _log.Error(String.Format("Custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message), LogUtils.MethodName(this));
                        }
                    }
                }
            }
            return deviceDataRecord;
        }
        #endregion
        #region IAbstractConfigAgent enhanced functionality
        /// <summary>
        /// Performs an Autoconfiguration.  This means the implementation of this method should create a
        /// model interface for every interface in this component (agent) class that does not already have a model interface
        /// representing it.
        /// </summary>
        /// <param name="model">The ACE2 model.  This is to be able to determine what interfaces are already configured.</param>
        /// <returns>An array of ModelInterface instance this agent pre-configured for the user.  If no
        /// interfaces could be configured or if AutoConfigure is not the correct choice for this agent type, this array will be empty.</returns>
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            var ifaceList = new List<ModelInterface>();
            var unconfiguredInterfaces = GetUnconfiguredInterfaces(model);
            foreach (var iface in unconfiguredInterfaces)
            {
                const string visaInterfaceAlias = "Software0";
                var visaInterfaceId = _visaIdManager.ReserveInterfaceId(visaInterfaceAlias);
                if (string.IsNullOrEmpty(visaInterfaceId))
                {
                    if (!String.IsNullOrEmpty(visaInterfaceId))
                    {
                        _visaIdManager.ReleaseInterfaceId(visaInterfaceId);
                    }
                    if (_log != null)
                    {
                        _log.Error("Failed to reserve visaInterfaceId", "IOAgentModuleSdi.AutoConfig");
                    }
                }
                else
                {
                    iface.Dirty = true;
                    iface.VisaInterfaceId = visaInterfaceId;
                    ifaceList.Add(iface);
                }
            }
            return ifaceList.ToArray();
        }
        /// <summary>
        /// Gets the unconfigured interfaces.
        /// </summary>
        /// <param name="model">The model.</param>
        private ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model)
        {
            var ifaceList = new List<ModelInterface>();
            IConfigDll sdiConfig = _container.Resolve<IConfigDll>(AgentName);
            if (sdiConfig != null && model != null)
            {
               var scpiConfig = sdiConfig as HwConfigSdi;
                scpiConfig.InitializeDll();
                var modelElements = model.GetInterfaces();
                var availableIfaces = scpiConfig.GetAvailableInterfaces();
                bool found;
                ModelInterface modelIfc;
                foreach (var ifaceElement in availableIfaces)
                {
                    found = false;
                    foreach (var modelElement in modelElements)
                    {
                        modelIfc = modelElement as ModelInterface;
                        if (modelIfc != null && modelIfc.AgentName == ifaceElement.AgentName)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        ifaceList.Add(ifaceElement);
                    }
                }
                scpiConfig.UninitializeDll();
            }
            return ifaceList.ToArray();
        }
        #endregion
        #region IVerifyStrategy
        /// <summary>
        /// Overridable. Constructs the state of a model element device (non-interface & non-instrument element).
        /// </summary>
        /// <param name="element">The model element to Verify</param>
        /// <param name="model">Reference to all records kept in memory, including the element the strategy is being invoked for (to see if it exists already).</param>
        /// <returns>Returns the model element after the element has been modified to reflect it's verified state.</returns>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            var modifiedElement = element.MakeCopy();
            modifiedElement.Verified = true;
            modifiedElement.Failed = true;
            try
            {
                if (CustomIoAgent == null)
                {
                    modifiedElement.Failed = true;
                    modifiedElement.FailedReason = "IO Agent not initialized yet";
                }
                else if (modifiedElement is ModelDeviceSdi)
                {
                    var failedReason = string.Empty;
                    modifiedElement.Failed =
                        !CustomIoAgent.VerifyDevice((modifiedElement as ModelDeviceSdi).CustomDevice
                                                    , ref failedReason);
                    modifiedElement.FailedReason = failedReason;
                }
                else if (modifiedElement is ModelInterfaceSdi)
                {
                    modifiedElement.Failed = false;
                }
            }
            catch (Exception ex)
            {
                var msg = String.Format("Custom Agent VerifyDevice error:\r\n  {0}", ex.ToString());
                if (_log != null)
                {
                    _log.Message(msg, "IoAgentModuleSdi.DoVerify");
                }
                modifiedElement.FailedReason = msg;
            }
            if (_log != null)
            {
                _log.Message(String.Format("{0}: {1} Verified = {2}, Failed = {3}", LogUtils.MethodName(this), modifiedElement, modifiedElement.Verified, modifiedElement.Failed));
            }
            return modifiedElement;
        }
        #endregion
        #region IDiscoveryBackgroundProcess
        /// <summary>
        /// Start the background thread
        /// </summary>
        /// <param name="token">Cancellation token - flag to indicate when the 
        /// program has stopped running</param>
        public void StartBackgroundProcessing(CancellationToken token)
        {
            if (_log != null)
            {
                _log.Message("Starting SDI background thread", "IoAgentModuleSdi.StartBackgroundProcessing");
            }
            Task.Factory.StartNew(() => CustomConfigSynchronizationThreadWorker(token), token);
            var customBackgroundProcess = CustomIoAgent as ICustomIoAgentDiscoveryBackgroundProcess;
            if (customBackgroundProcess != null)
            {
                // A device the custom agent saw come or go: discover the agent's devices again.
                Action<ICustomDevice> rediscover = d => _request.RequestDiscovery(new WorkItem(null, WorkItemIntent.NormalItemProcessing, this));
                customBackgroundProcess.StartBackgroundProcessing(token, rediscover, rediscover);
            }
        }

        /// <summary>
        /// Worker thread which monitors the SDI agent to see if the 
        /// model needs to be resynchronized. If there are changes in
        /// the SDI, those changes get sent to the ACE 2 model
        /// </summary>
        private void CustomConfigSynchronizationThreadWorker(CancellationToken token)
        {
            // can't pass containerized object through constructor (agent requires default constructor) and preserve singleton, so do it here
            var model = _container.Resolve<AceModelRestricted>();
            var requestService = _container.Resolve<IRequestService>();
            if (model == null || requestService == null || CustomIoAgent == null || CustomIoAgent.ConfigAccessor == null)
            {
                var modelStatus = "null";
                var customIoAgentStatus = "null";
                if (CustomIoAgent != null)
                {
                    modelStatus = "present";
                    if (CustomIoAgent.ConfigAccessor != null)
                    {
                        customIoAgentStatus = "present";
                    }
                }
                var tokenStatus = "null";
                var message = String.Format("Custom Config synch did not start. CustomIoAgent {0}, ConfigAccessor {1}, token {2}", modelStatus, customIoAgentStatus, tokenStatus);
                if (_log != null)
                {
                    _log.Message(message, LogUtils.MethodName(this));
                }
                return;
            }
            try
            {
                int slowSyncIntervalMs = 10000;
                int slowSyncCount = 0;
                while (!token.IsCancellationRequested)
                {
                    // don't sync until first discovery has happened
                    if (_doDiscoveryCalled)
                    {
                        if (slowSyncCount > slowSyncIntervalMs)
                        {
                            slowSyncCount = 0;
                            // reduce below rate that seems to either 
                            // deadlock with custom agent's worker thread
                            // or just thrash so discovery never get's run
                            if (CustomIoAgent.ConfigAccessor.NeedSynchronization)
                            {
                                var workItem = new WorkItem(null, WorkItemIntent.NormalItemProcessing, this);
                                requestService.RequestDiscovery(workItem);
                                if (_log != null)
                                {
                                    _log.Message(string.Format("Requesting custom config discovery synchronization for {0}", AgentId), LogUtils.MethodName(this));
                                }
                            }
                        }
                    }
                    Thread.Sleep(_customConfigSyncIntervalMs);
                    slowSyncCount += _customConfigSyncIntervalMs;
                }
            }
            catch (Exception ex)
            {
                var errorMsg = String.Format("SDI Custom Config Synchronizer failure.\r\n  error: {0}\r\n {1}", ex.Message, ex.StackTrace);
                if (_log != null)
                {
                    _log.Message(errorMsg, "IoAgentModuleSdi.CustomConfigSynchronizationThreadWorker");
                }
            }
        }
        #endregion
        #region IManuallyAdd
        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            var result = new List<string>();
            try
            {
                if (CustomIoAgent != null)
                {
                    _manuallyAddableViewNames = (CustomIoAgent as ICustomManuallyAdd).GetManuallyAddableViewNames();
                    foreach (var viewName in _manuallyAddableViewNames)
                    {
                        result.Add($"{viewName}{_manuallyAddableDeviceSuffix}");
                    }
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Error(String.Format("Custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message), "IoAgentModuleSdi.GetManuallyAddableDevices");
                }
            }
            return result;
        }
        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            var result = new ArgMap();
            ICustomDevice defaultDevice = null;
            if (CustomIoAgent != null)
            {
                try
                {
                    var viewName = deviceName.Substring(0, deviceName.IndexOf(_manuallyAddableDeviceSuffix));
                    if (_manuallyAddableViewNames.Contains(viewName))
                    {
                        defaultDevice = (CustomIoAgent as ICustomManuallyAdd).GetDefaultDevice(viewName);
                    }
                    var interfaceElements =
                        (from i in model.GetInterfaces()
                         where i is ModelInterfaceSdi
                         select (ModelInterfaceSdi)i).ToList();
                    ModelInterfaceSdi parentElement = null;
                    if (interfaceElements != null && interfaceElements.Count > 0)
                    {
                        foreach (ModelInterfaceSdi iface in interfaceElements)
                        {
                            if (CustomIoAgent.AgentId.Equals(iface.AgentName, StringComparison.CurrentCultureIgnoreCase) ||
                                iface.AgentName.Equals("IoAgentSdi", StringComparison.CurrentCultureIgnoreCase))
                            {
                                parentElement = iface;
                                break;
                            }
                        }
                        if (parentElement == null)
                        {
                            return result;
                        }
                    }
                    var device = new ModelDeviceSdi();
                    device.Customize(defaultDevice, AgentId);
                    if (parentElement != null)
                    {
                        device.Parent = parentElement;
                        device.ParentId = parentElement.PersistentId;
                    }
                    device.StaticallyDefined = true;
                    result = ApiDataRepresentation.PropertyDictionaryToArgMap(CreateDeviceRepresentation(device).Properties);
                }
                catch (Exception ex)
                {
                    if (_log != null)
                    {
                        _log.Error(String.Format("Custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message), "IoAgentModuleSdi.GetManualAddParameters");
                    }
                }
            }
            return result;
        }
        public ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model)
        {
            ModelElement element = null;
            var nvPairs = ApiDataRepresentation.ArgMapToPropertyDictionary(parameters);
            var pid = nvPairs["PersistentId"];
            if (name.StartsWith(_manuallyAddableDevicePrefix,StringComparison.InvariantCultureIgnoreCase))
            {
                var deviceDataRecord = new DeviceDataRecord(pid);
                deviceDataRecord.Properties = nvPairs;
                element = ReconstituteDevice(deviceDataRecord);
            }
            if (element != null && element.Parent == null && element.ParentId.Length > 0)
            {
                element.Parent = model.FindElementById(element.ParentId);
            }
            return element;
        }

        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            var result = new List<string>();
            try
            {
                if (CustomIoAgent != null)
                {
                    var ceds = (CustomIoAgent as ICustomManuallyAdd).GetManuallyEditableDevices();
                    foreach (var d in ceds)
                    {
                        result.Add(String.Format("{0}{1}{2}", d.ViewName, _manuallyEditableDeviceInfix, d.DeviceId));
                    }
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Error(String.Format("Custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message), "IoAgentModuleSdi.GetManuallyEditableDevices");
                }
            }
            return result;
        }
        public ArgMap GetEditableParameters(string deviceName, AceModelRestricted model)
        {
            var argmap = new ArgMap();
            if (string.IsNullOrEmpty(deviceName))
            {
                return argmap;
            }
            string customDeviceId = deviceName.Substring(deviceName.IndexOf(_manuallyEditableDeviceInfix) + _manuallyEditableDeviceInfix.Length);
            var elements = (from e in model.GetNonTraditionalDevices() where e is ModelDeviceSdi && e.StaticallyDefined select  e as ModelDeviceSdi).ToList();
            ModelDeviceSdi targetElement = null;
            foreach (ModelDeviceSdi d in elements)
            {
                if (d.CustomDevice != null && d.CustomDevice.DeviceId == customDeviceId && d.AgentName == this.AgentName)
                {
                    targetElement = d;
                    break;
                }
            }
            if (targetElement != null)
            {
                argmap = ApiDataRepresentation.PropertyDictionaryToArgMap(CreateDeviceRepresentation(targetElement).Properties);
            }
            return argmap; 
        }
        public ModelElement UpdateParameters(ModelElement editableElement, ArgMap parameters)
        {
            ModelElement element = null;
            try
            {
                var nvPairs = ApiDataRepresentation.ArgMapToPropertyDictionary(parameters);
                var pid = nvPairs["PersistentId"];
                if (editableElement is ModelDevice)
                {
                    var deviceDataRecord = new DeviceDataRecord(pid);
                    deviceDataRecord.Properties = nvPairs;
                    element = ReconstituteDevice(deviceDataRecord);
                }
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Error(String.Format("Custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message), "IoAgentModuleSdi.UpdateParameters");
                }
            }
            return element;
        }
        public List<ModelElement> DeleteDevice(string id, AceModelRestricted model)
        {
            model.FindElementById(id);
            return Agilent.ACE2.Shared.Utilities.DefaultDeleteAction.DefaultDeleteDevice(id, model);
        }
        #endregion
        #region ICustomRestrictedModelAccess Members
        /// <summary>
        /// Gets an enumerable collection of device-like records.
        /// </summary>
        /// <returns>The device records in the model.</returns>
        public ICustomModelDataRecord[] GetDevices()
        {
            ICustomModelDataRecord[] results = null;
            try
            {
                var model = _container.Resolve<AceModelRestricted>();
                var deviceElements = model.GetDevices();
                results = deviceElements.Select(i => GetDataRecord(i)).ToArray();
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Error(string.Format("Model access failed.  Error\r\n{0}", ex.Message), LogUtils.MethodName(this));
                }
            }
            return results;
        }
        /// <summary>
        /// Gets an model record based on the id provided
        /// </summary>
        /// <param name="id">The unique identifying string for the model record of interest.</param>
        /// <returns>A device record selection based on the parameters provided</returns>
        public ICustomModelDataRecord FindDataRecordById(string id)
        {
            ICustomModelDataRecord device = null;
            try
            {
                AceModelRestricted model = _container.Resolve<AceModelRestricted>();
                device = GetDataRecord(model.FindElementById(id)); 

            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Error(string.Format("Model access failed.  Error\r\n{0}", ex.Message), LogUtils.MethodName(this));
                }
            }
            return device;
        }
        /// <summary>
        /// Gets an model record based on the VISA name
        /// </summary>
        /// <param name="visaName">The visa name of the record we would like to find.</param>
        /// <returns>A device record selection based on the parameters provided</returns>
        public ICustomModelDataRecord FindDataRecordByVisaName(string visaName)
        {
            ICustomModelDataRecord device = null;
            try
            {
                AceModelRestricted model = _container.Resolve<AceModelRestricted>();
                device = GetDataRecord(model.FindElementByVisaName(visaName));
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Error(string.Format("Model access failed.  Error\r\n{0}", ex.Message), LogUtils.MethodName(this));
                }
            }
            return device;
        }
        /// <summary>
        /// Gets a custom device from the model based on device Id
        /// </summary>
        /// <param name="deviceId">The id of the device of interest</param>
        /// <returns>The custom device that corresponds to the input parameters</returns>
        public ICustomDevice FindCustomDeviceByDeviceId(string deviceId)
        {
            var assignment = _container.Resolve<AceModelRestricted>();
            string name = this.AgentName;
            var device = ((from d in assignment.GetDevices()
                           where d is ModelDeviceSdi && d.AgentName == name && ((ModelDeviceSdi)d).CustomDevice != null && ((ModelDeviceSdi)d).CustomDevice.DeviceId == deviceId
                           select d as ModelDeviceSdi).FirstOrDefault());
            if (device != null)
            {
                return device.CustomDevice;
            }
            return null;
        }
        /// <summary>
        /// Gets the name of an instrument associated with the Person-defined alias String
        /// </summary>
        /// <param name="alias"></param>
        /// <returns>Name of Visa Instrument</returns>
        public string GetVisaAddressByAliasName(string alias)
        {
            string value = string.Empty;
            value = _request.GetVisaAddressByAliasName(alias);
            return value;
        }

        private SdiDataRecord GetDataRecord(ModelElement element)
        {
            SdiDataRecord dataRecord = null;
            IInterfaceAgent agent = _container.Resolve<IInterfaceAgent>(element.AgentName);
            if (agent != null)
            {
                if (element is ModelInterface)
                {
                    var temp = agent.CreateInterfaceRepresentation(element as ModelInterface);
                    dataRecord = new SdiDataRecord(temp);
                }
                else if (element is ModelDevice)
                {
                    var temp = agent.CreateDeviceRepresentation(element as ModelDevice);
                    dataRecord = new SdiDataRecord(temp);
                }
            }
            return dataRecord;
        }
        #endregion

        #region IAdvertiser impl
        public List<string> AdvertiseUserMessage(AceModelRestricted model)
        {
            var msgs = new List<string>();
            if (CustomIoAgent != null)
            {
                msgs.Add(string.Format("An MMI instrument {0} is available to configure. Go to 'Manual Configuration', 'Add A Device' and select {0}.", CustomIoAgent.AgentId));
            }
            return msgs;
        }
        #endregion

        #region INeedDataCommitNotification members
        public void ElementDeleted(ModelElement element)
        {
            var device = element as ModelDeviceSdi;
            if (device != null)
            {
                try
                {
                    _customSdiAgent.ConfigAccessor.DeleteDevice(device.CustomDevice);
                }
                catch (Exception ex)
                {
                    if (_log != null)
                    {
                        _log.Error(String.Format("Custom agent {2}, for {3} threw {0}, error {1}", ex.GetType().Name, ex.Message,device.AgentName,device.SdiViewName), "IoAgentModuleSdi.ElementDeleted");
                    }
                }
            }
        }

        public void ElementAdded(ModelElement element)
        {
            ElementUpdated(element);
        }

        public void ElementUpdated(ModelElement element)
        {
            if (CustomIoAgent == null || CustomIoAgent.ConfigAccessor == null)
            {
                return;
            }
            var device = element as ModelDeviceSdi;
            if (device == null)
            {
                return;
            }
            try
            {
                CustomIoAgent.ConfigAccessor.AddOrUpdateDevice(device.CustomDevice);
            }
            catch (Exception ex)
            {
                var msg = string.Format("Custom agent {2} for {3} threw {0}, error {1}", ex.GetType().Name, ex.Message, device.AgentName, device.SdiViewName);
                if (_log != null)
                {
                    _log.Error(msg, "IoAgentModuleSdi.ElementUpdated");
                }
                device.Failed = true;
                device.FailedReason = msg;
            }
        }
        #endregion
    }
}
