using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.SharedNames;
using Agilent.ACE2.Shared.Utilities;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.VerifyBackgroundService;
using Agilent.ACE2.Shared.OtherAgents;
using Connectivity.CommonOsAbstractions;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;
using Agilent.Tlo.Kf.Comm;
using SchemaTypeAlias;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibPci
{
    /// <summary>
    /// Interface agent module for GPIB-PCI interfaces and their GPIB devices.
    /// </summary>    
    public class IoAgentModuleGpibPci : IoAgentBase,
                                        IBasicAgent, IModule, IDiscoveryStrategy, IVerifyStrategy, IManuallyVerifyStrategy, IInterfaceAgent, IManuallyAdd, IAdvertiseMessages
    {
        private const string interfaceGUIKeyword = "GPIB-PCI interface";

        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceGpibPci).Name;
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceGpib).Name;

        private IUnityContainer _container;
        private IAceLog _log;

        /// <summary>Agent constructor (used for both standard and Sim.HW discovery mode)</summary>
        /// <param name="container">the Unity container</param>
        /// <doc:summary></doc:summary>
        public IoAgentModuleGpibPci(IUnityContainer container)
        {
            _container = container;
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        public static string GetAgentId() { return "IoAgentGpibPci"; }
        public static string GetTulipDriverName() { return "ag350i"; }
        public static string GetVisaIntfTypeString() { return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.GpibPci); }
        public static bool GetEnableExportDefault() { return true; }
        public static int GetAutoConfigPriority() { return 950; }

        #region IModule members

        public bool SynchronousIoMode { get; set; }

        public int AsynchronousIoTimeoutMilliseconds { get; set; }

        /// <summary>Get the agent Id</summary>
        public string AgentId { get { return GetAgentId(); } }

        /// <summary>Initialize all the objects needed by this module</summary>
        /// <doc:summary>register objects with the unity container</doc:summary>
        /// <STKTermsExempt title="Unity Container" reason="3rd party, opensource library, plenty of google results"/>
        public void Initialize()
        {
            if (_container == null)
                return;

            if (_container.IsRegistered<IAceLog>())
                _log = _container.Resolve<IAceLog>();

            if (!_container.IsRegistered<IIoRegistry>())
                _container.RegisterType<IIoRegistry, IoRegistry>(new TransientLifetimeManager());

            if (!_container.IsRegistered<INonconfigDataManager>())
                _container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>(new TransientLifetimeManager());

            if (!_container.IsRegistered<IIORemoteClientFactory>())
                _container.RegisterType<IIORemoteClientFactory, IORemoteClientFactory>(new TransientLifetimeManager());

            if (!_container.IsRegistered<IDeviceIoConfig>())
                _container.RegisterType<IDeviceIoConfig, DeviceIoConfig>(new ContainerControlledLifetimeManager());

            if (!_container.IsRegistered<IConfigDll>(AgentId))
                _container.RegisterType<IConfigDll, HwConfigGpibPci>(AgentId, new ContainerControlledLifetimeManager());

            _container.RegisterInstance<IBasicAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IDiscoveryStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IInterfaceAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IManuallyVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IManuallyAdd>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IAdvertiseMessages>(AgentId, this, new ContainerControlledLifetimeManager());

            if (!_container.IsRegistered<IDiscoveryBackgroundProcess>(AgentId))
            {
                if (_container.IsRegistered<IRequestService>())
                {
                    var appConfig = _container.Resolve<IAppConfig>();
                    int timedDiscoveryGpibPciMs = appConfig.TimedDiscoveryGpibPciMs;
                    IConfigDll hw = _container.Resolve<IConfigDll>(AgentId);
                    IRequestService requestScheduler = _container.Resolve<IRequestService>();
                    IIORemoteClientFactory remoteIoClientFactory = _container.Resolve<IIORemoteClientFactory>();
                    InternalAgentMitigationAdapter mitigationAdapter = _container.Resolve<InternalAgentMitigationAdapter>();
                    IDeviceIoConfig ioData = _container.Resolve<IDeviceIoConfig>();

                    BackgroundProcessGpibPci bgProc = new BackgroundProcessGpibPci(timedDiscoveryGpibPciMs, requestScheduler, hw, this, remoteIoClientFactory, mitigationAdapter , _log,ioData);
                    _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentName, bgProc, new ContainerControlledLifetimeManager());
                }
            }
        }
        #endregion

        /// <summary>Perform Discovery</summary>
        /// <remarks>Discovery only. Search has been unimplemented. Use edit functions to add/remove devices. </remarks>
        /// <param name="discoveryRoot">search starting point. Object type determines search scope. Null denotes all interfaces and devices</param>
        /// <returns>list of found objects. input discovery root is included. usually a copy from input, but might be identical if no updates</returns>
        public List<ModelElement> DoDiscovery(ModelElement discoveryRoot, AceModelRestricted model)
        {
            List<ModelElement> resultsList = new List<ModelElement>();
            ModelInterfaceGpibPci intf = discoveryRoot as ModelInterfaceGpibPci;

            var hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();

                ModelElement[] configuARedInterfaces = model.GetInterfaces();
                if (intf == null)
                {
                    foreach (ModelElement intfElement in configuARedInterfaces)
                    {
                        InterfaceDoDiscovery(hw, intfElement, model, resultsList);
                    }
                }
                else
                {
                    InterfaceDoDiscovery(hw, intf, model, resultsList);
                }
                hw.UninitializeDll();
            }

            return resultsList;
        }

        /// <summary>Perform Discovery of a configured interface (only called by the other DoDiscovery)</summary>
        /// <param name="hw">agent-specific connectivity library</param>
        /// <param name="modelInterface">configured interface element</param>
        /// <doc:summary></doc:summary>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, AceModelRestricted model, List<ModelElement> list)
        {
            ModelInterfaceGpibPci intfc = modelInterface as ModelInterfaceGpibPci;
            if (intfc != null)
            {
                ModelInterfaceGpibPci candidateIntf = (ModelInterfaceGpibPci)intfc.MakeCopy();

                if(InterfaceIsPresent(hw, candidateIntf))
                {
                    list.Add(candidateIntf);
                    if(intfc.SystemController)
                    {
                        FindAndUpdateDevices(hw, list, intfc, model);
                    }
                    else
                    {
                        // mark all federated devices as deleted
                        ModelElement[] configuredDevices = model.GetDevices();
                        foreach (ModelElement device in configuredDevices)
                        {
                            if (candidateIntf.ElementIsMyChild(device))
                            {
                                ModelDeviceGpib deletedDevice = (ModelDeviceGpib)device.MakeCopy();
                                deletedDevice.Deleted = true;
                                list.Add(deletedDevice);
                            }
                        }
                    }
                }
                else
                {
                    if (_log != null)
                    {
                        if (!modelInterface.StaticallyDefined || !modelInterface.Failed)
                            _log.Message(string.Format("{0}: {1} interface is not present.", LogUtils.MethodName(this), modelInterface));
                    }
                    
                    candidateIntf.Failed = true;
                    list.Add(candidateIntf);

                    // mark all federated devices as failed
                    ModelElement[] configuredDevices = model.GetDevices();
                    foreach (ModelElement device in configuredDevices)
                    {
                        if (candidateIntf.ElementIsMyChild(device))
                        {
                            ModelDeviceGpib failedDevice = (ModelDeviceGpib)device.MakeCopy();
                            failedDevice.Failed = true;
                            list.Add(failedDevice);
                        }
                    }

                }
            }
        }

        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, AceModelRestricted model)
        {
            List<ModelDeviceGpib> configuredDevices = new List<ModelDeviceGpib>();

            foreach (ModelElement child in model.GetChildren(interfaceElement))
            {
                ModelDeviceGpib device = child as ModelDeviceGpib;
                if (device != null)
                {
                    ModelDeviceGpib candidateDevice = (ModelDeviceGpib)device.MakeCopy();
                    configuredDevices.Add(candidateDevice);
                }
            }

            List<ModelDevice> availableDevices;
            if (interfaceElement.AutoDiscoverDevices)
            {
				availableDevices = new List<ModelDevice>( hw.GetAvailableDevices(interfaceElement));
            }
            else
            {
                availableDevices = new List<ModelDevice>(configuredDevices);
            }

            foreach (ModelDeviceGpib configuredDevice in configuredDevices)
            {
                ModelDevice matchedAvailableDevice = null;
				foreach( ModelDevice availableDevice in availableDevices )
                {
                    if(availableDevice.IsEquivalent(configuredDevice))
                    {
                        ModelDeviceGpib discoveredDevice = (ModelDeviceGpib)configuredDevice.MakeCopy();
                        if (interfaceElement.AutoDiscoverDevices)
                        {
                            if (!availableDevice.IsSameState(configuredDevice))
                            {
                                discoveredDevice.Verified = false;
                                discoveredDevice.Failed = false;
                                discoveredDevice.Deleted = false;
                            }
                             list.Add(discoveredDevice);
                        }
                        
                        matchedAvailableDevice = availableDevice;
                        break;
                    }
                }

                if (matchedAvailableDevice == null)
                {
                    ModelDeviceGpib failedDevice = (ModelDeviceGpib)configuredDevice.MakeCopy();
                    failedDevice.Failed = true;
                    list.Add(failedDevice);
                }
                else
                {
                    availableDevices.Remove(matchedAvailableDevice);
                }
            }

            // any availableDevice that is left in the list must be discovered, and we add it to the configuration 
            foreach (ModelDevice newDevice in availableDevices)
            {
                newDevice.ParentId = interfaceElement.PersistentId;
                newDevice.AgentName = interfaceElement.AgentName;
                newDevice.Parent = interfaceElement;
                if (_log != null)
                      _log.Message(string.Format("{0}: {1} is new", LogUtils.MethodName(this), newDevice));
                list.Add(newDevice);
            }
        }

        private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            bool isPresent = false;
            ModelInterface[] availableIntfs = hw.GetAvailableInterfaces();
            ModelInterfaceGpibPci intfc = modelInterface as ModelInterfaceGpibPci;

            foreach (ModelInterface foundInterface in availableIntfs)
            {
                if (modelInterface.AgentName == foundInterface.AgentName)
                {
                    ModelInterfaceGpibPci foundIntfc = foundInterface as ModelInterfaceGpibPci;
                    if (foundIntfc != null && intfc != null && foundIntfc.IsEquivalent(intfc))
                    {
                        isPresent = true;
                        break;
                    }
                }
            }

            return isPresent;
        }

        #region IAgent, IInterfaceAgent methods

        /// <summary>Get the agent Id</summary>
        public string AgentName { get { return GetAgentId(); } }
        /// <summary>Get the VISA interface type string for this agent</summary>
        public string VisaIntfTypeString { get { return GetVisaIntfTypeString(); } }
        /// <summary>Default enable/disable setting for RIPD's XML export service</summary>
        public bool EnableExportDefault { get { return GetEnableExportDefault(); } }
        // auto-configure priority (high number means more dominant)
        public int AutoConfigurePriority { get { return GetAutoConfigPriority(); } }

        /// <summary>Check whether an interface database record was written by this agent</summary>
        /// <param name="raw">interface database record</param>
        /// <returns>true if this agent understands how to reconstitute the interface record</returns>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            string driver = raw.GetString("Interface");
            string agent = raw.GetString("AgentName");
            string visa = raw.GetString("VisaAddress").ToUpper();
            if (agent == string.Empty)
                agent = AgentId;

            bool testResult = false;
            if (agent == AgentId && driver == GetTulipDriverName())
                testResult = true;
            return testResult;
        }

        /// <summary>Check whether a device database record was written by this agent</summary>
        /// <param name="raw">device database record</param>
        /// <returns>true if this agent understands how to reconstitute the device record</returns>
        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            string driver = raw.GetString("Interface");
            string agent = raw.GetString("AgentName");
            string visa = raw.GetString("VisaAddress").ToUpper();
            if (agent == string.Empty)
                agent = AgentId;

            bool testResult = false;
            if (agent == AgentId && driver == GetTulipDriverName() && !visa.Contains("VISAINTFRSRC"))
                testResult = true;
            return testResult;
        }

        /// <summary>Reconstitute an interface element</summary>
        /// <remarks>For use outside the discovery processing</remarks>
        /// <param name="raw">name-value parameters access a raw Interface database record</param>
        /// <returns>Interface model element</returns>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null)
                return null;
            if (!CanReconstituteThis(raw))
                return null;

            var intfc = new ModelInterfaceGpibPci();
            ExtractCommonInterfacePropertiesFromNVPairs(raw, intfc);
            intfc.PNPvid = raw.GetInt("PNPvid");
            intfc.PNPmodel = raw.GetInt("PNPmodel");
            intfc.PNPsecId = raw.GetInt("PNPsecId");
            intfc.PNPprefix = raw.GetInt("PNPprefix");
            intfc.PNPsn = (uint)raw.GetUInt("PNPsn");
            intfc.BusAddress = raw.GetInt("BusAddr");
            intfc.SystemController = raw.GetBool("SysCtl");

            ExtractAgilent488InterfacePropertiesFromNVPairs(raw, intfc);

            intfc.Dirty = false;
            return intfc;
        }

        /// <summary>Reconstitute a device element</summary>
        /// <remarks>For use outside the discovery processing</remarks>
        /// <param name="raw">name-value parameters to access a raw Device database record</param>
        /// <returns>Device model element</returns>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstituteThis(raw))
                return null;

            var device = new ModelDeviceGpib(GetAgentId());    
            ExtractCommonDevicePropertiesFromNVPairs(raw, device);
            device.PrimaryAddress = raw.GetInt("PrimaryAddress", -1);
            device.SecondaryAddress = raw.GetInt("SecondaryAddress", -1);
            if (device.PrimaryAddress == -1)
            {
                string visaAddress = raw.GetString("VisaAddress");
                var visaInfo = new VisaInfo(visaAddress);
                device.PrimaryAddress = visaInfo.GetNumericParam(0, -1);
                device.SecondaryAddress = visaInfo.GetNumericParam(1, -1);
            }
            return device;
        }

        /// <summary>Create an interface database record</summary>
        /// <remarks>For use outside the discovery processing</remarks>
        /// <param name="intfc">Interface model element</param>
        /// <returns>new raw database record with property key-value pairs</returns>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
                return null;

            var raw = new InterfaceDataRecord(intfc.PersistentId);
            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, raw);
                raw.AddProperty("AgentName", AgentId);
                raw.AddProperty("VisaIntfType", VisaIntfTypeString);
            }

            ModelInterfaceGpibPci specificIntfc = intfc as ModelInterfaceGpibPci;
            if (specificIntfc != null)
            {
                raw.AddProperty("PNPvid", specificIntfc.PNPvid.ToString());
                raw.AddProperty("PNPmodel", specificIntfc.PNPmodel.ToString());
                raw.AddProperty("PNPsecId", specificIntfc.PNPsecId.ToString());
                raw.AddProperty("PNPprefix", specificIntfc.PNPprefix.ToString());
                raw.AddProperty("PNPsn", specificIntfc.PNPsn.ToString());
                raw.AddProperty("BusAddr", specificIntfc.BusAddress.ToString());
                raw.AddProperty("SysCtl", specificIntfc.SystemController.ToString());

                AddAgilent488InterfacePropertiesAsNVPairs(raw, specificIntfc);
            }
            return raw;
        }

        /// <summary>Create a device database record</summary>
        /// <remarks>For use outside the discovery processing</remarks>
        /// <param name="device">Device model element</param>
        /// <returns>new raw database record with property key-value pairs</returns>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
                return null;

            var raw = new DeviceDataRecord(device.ParentId);
            if (device is ModelDeviceGpib)
            {
                AddCommonDevicePropertiesAsNVPairs(device, raw);
                raw.AddProperty("AgentName", AgentId);

                // begin GPIB-specific
                ModelDeviceGpib gpibDevice = device as ModelDeviceGpib;
                if (gpibDevice != null)
                {
                    raw.AddProperty("PrimaryAddress", gpibDevice.PrimaryAddress.ToString());
                    raw.AddProperty("SecondaryAddress", gpibDevice.SecondaryAddress.ToString());
                }
            }
            return raw;
        }

		/// <summary>
		/// Reconstitute a modeling implementation with interface elements automatically generated by this agent.
		/// 
		/// </summary>
		/// <returns>List of interface model elements generated by the agent</returns>
		public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            var newInterfaces = new List<ModelInterface>();

            // get an interface list from the static configuration
            List<ModelInterface> staticallyDefinedInterfaces = GetStaticallyDefinedInterfaces();

            // find any unconfigured interfaces and then try to match it to the static configuration
            //     note that the list, newInterfaces is updated with new interfaces that should
            //     be added
            var interfaceList = new List<ModelInterface>();
            var matchedStaticallyDefinedIndexList = new List<int>();
            ScanUnconfiguredInterfaces(model, interfaceList, matchedStaticallyDefinedIndexList);

            for(int j=0; j<interfaceList.Count; j++)
            {
                // Update the auto-configured interface with statically defined configuration data...
                //   NOTE: the variable i is the index found that is the closest match.  It may be
                //   outside the acceptable range, so make sure that is handled
                ModelInterfaceGpibPci unconfiguredIntfc = interfaceList[j] as ModelInterfaceGpibPci;
                int i = matchedStaticallyDefinedIndexList[j];
                if (i < 0)
                {
                    unconfiguredIntfc.LogicalUnit = "7"; //HardCode the Logical Unit to the standard 7 to prevent it from being -1
                    unconfiguredIntfc.VisaInterfaceId = "GPIB0";
                    unconfiguredIntfc.SiclInterfaceId = "gpib0";
                }
                else
                {
                    ModelInterfaceGpibPci staticallyDefinedInterface = staticallyDefinedInterfaces[i] as ModelInterfaceGpibPci;

                    unconfiguredIntfc.LogicalUnit = staticallyDefinedInterface.LogicalUnit;
                    unconfiguredIntfc.VisaInterfaceId = staticallyDefinedInterface.VisaInterfaceId;
                    unconfiguredIntfc.SiclInterfaceId = staticallyDefinedInterface.SiclInterfaceId;
                    unconfiguredIntfc.Hidden = staticallyDefinedInterface.Hidden;
                    unconfiguredIntfc.DeviceDiscoveryEnabled = staticallyDefinedInterface.DeviceDiscoveryEnabled;
                    unconfiguredIntfc.SystemController = staticallyDefinedInterface.SystemController;
                    unconfiguredIntfc.StaticallyDefined = staticallyDefinedInterface.StaticallyDefined;
                    unconfiguredIntfc.AutoDiscoverDevices = staticallyDefinedInterface.AutoDiscoverDevices;
                }

                unconfiguredIntfc.Dirty = true;
                newInterfaces.Add(unconfiguredIntfc);
            }

            if (_log != null)
            {
                _log.Message(string.Format("{0}: returned count = {1}", LogUtils.MethodName(this), newInterfaces.Count));
                foreach (ModelInterface mi in newInterfaces)
                {
                    _log.Message(string.Format("{0}: interface {1} (sn={2})", LogUtils.MethodName(this), mi, (mi as ModelInterfaceGpibPci).PNPsn));
                }
            }

            return newInterfaces.ToArray();
        }

        private void ScanUnconfiguredInterfaces(AceModelRestricted model, List<ModelInterface> interfaceList, List<int> matchedStaticallyDefinedIndexList)
        {
            if(model == null)
                return;

            var hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw == null)
                return;
            hw.InitializeDll();

            ModelElement[] configuredInterfaceElements = model.GetInterfaces();
            ModelInterface[] presentInterfaces = hw.GetAvailableInterfaces();
            List<ModelInterface> staticallyDefinedInterfaces = GetStaticallyDefinedInterfaces();

            bool noMatch = false;
            foreach (ModelInterface intf in presentInterfaces)
            {
                ModelInterfaceGpibPci presentIntfc = intf as ModelInterfaceGpibPci;

                // first try to match to the statically defined configuration
                int matchedStaticallyDefinedIndex = MatchStaticallyDefinedInterfaceIndex(presentIntfc, staticallyDefinedInterfaces);
                if(matchedStaticallyDefinedIndex >= 0)
                {
                    noMatch = true;
                    staticallyDefinedInterfaces[matchedStaticallyDefinedIndex] = null;
                }

                // then match to anything already configured
                bool mustAdd = CheckWithConfiguredInterfaces(presentIntfc, configuredInterfaceElements, matchedStaticallyDefinedIndex);

                if (!mustAdd)
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: adding vid={1}, model={2}, sn={3}", LogUtils.MethodName(this), presentIntfc.PNPvid, presentIntfc.PNPmodel, presentIntfc.PNPsn));
                    }

                    interfaceList.Add(intf);
                    matchedStaticallyDefinedIndexList.Add(matchedStaticallyDefinedIndex);
                }
            }


            // WARNING! Work-around for LA-34506: if nothing matched and there
            // was only one statically defined interface, then we force that interface to be
            // be the first one present (if there is anything present at all)
            if((staticallyDefinedInterfaces.Count == 1) && !noMatch && (presentInterfaces.Length>0))
            {
                ModelInterfaceGpibPci intfc;
                if (interfaceList.Count>0)
                {
                    intfc = interfaceList[0] as ModelInterfaceGpibPci;
                    matchedStaticallyDefinedIndexList[0] = 0;
                }
                else
                {
                    intfc = presentInterfaces[0] as ModelInterfaceGpibPci;
                    interfaceList.Add(intfc);
                    matchedStaticallyDefinedIndexList.Add(0);
                }
                CheckWithConfiguredInterfaces(intfc, configuredInterfaceElements, 0);
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: WARNING! Set 1st GPIB interface {1} (sn={2}) as statically defined due to mismatch", LogUtils.MethodName(this), intfc, intfc.PNPsn));
                }
            }

            hw.UninitializeDll();
        }

        private bool CheckWithConfiguredInterfaces(ModelInterfaceGpibPci intf, ModelElement[] configuredInterfaceElements, int matchedStaticallyDefinedIndex)
        {
            bool mustAdd = false;
            foreach (ModelElement configuredInterfaceElement in configuredInterfaceElements)
            {
                ModelInterfaceGpibPci configurededIntfElement = configuredInterfaceElement as ModelInterfaceGpibPci;
                if (configurededIntfElement != null && configurededIntfElement.AgentName == intf.AgentName && configurededIntfElement.IsEquivalent(intf))
                {
                    mustAdd = true;
                    if (matchedStaticallyDefinedIndex < 0)      // an exact match at this point
                        break;

                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: re-configuring vid={1}, model={2}, sn={3}", LogUtils.MethodName(this), intf.PNPvid, intf.PNPmodel, intf.PNPsn));
                    }

                    intf.PersistentId = configurededIntfElement.PersistentId;
                    mustAdd = false;

                    break;
                }
            }
            return mustAdd;
        }

        // find the best match in the static config that can match unconfigured; return index or -1 if not found.
        private int MatchStaticallyDefinedInterfaceIndex(ModelInterface unconfiguredInterface, List<ModelInterface> staticallyDefinedInterfaces)
        {
            int index = -1;
            ModelInterfaceGpibPci unconfigured = unconfiguredInterface as ModelInterfaceGpibPci;
            for (int i = 0; i < staticallyDefinedInterfaces.Count; i++)
            {
                if (unconfigured.IsEquivalent(staticallyDefinedInterfaces[i]))
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        // statically defined interfaces come from the device I/O configuration
        private List<ModelInterface> GetStaticallyDefinedInterfaces()
        {
            List<ModelInterface> staticallyDefinedInterfaces;

                var deviceIoConfig = _container.Resolve<IDeviceIoConfig>();
                if (deviceIoConfig != null && deviceIoConfig.ConfigFileExists)
                    staticallyDefinedInterfaces = deviceIoConfig.GetGpibPciInterfaces();
                else
                    staticallyDefinedInterfaces = new List<ModelInterface>();

            return staticallyDefinedInterfaces;
        }
        #endregion

        #region IVerifyStrategy and IManuallyVerifyStrategy

        /// <summary>do basic verify (common for all two agent types)</summary>
        /// <param name="model">configuration model (interface and device elements)</param>
        /// <param name="element">model element to be verified</param>
        /// <returns>input element with verified member updated</returns>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            ModelElement mecopy = element.MakeCopy();
            mecopy.Verified = true;
            mecopy.Failed = true;

            var hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
                {
                hw.InitializeDll();
                hw.VerifyElement(mecopy);
                hw.UninitializeDll();
            }

            if (mecopy.Failed)
            {
                if (_log != null && (!element.StaticallyDefined || !element.Failed))
                {
                    _log.Message(string.Format("{0}: {1} is not present.", LogUtils.MethodName(this), mecopy.VisaName));
                }
            }
            else if (mecopy is ModelInterfaceGpibPci)
            {
                ModelElement configuredElement = model.FindElement(mecopy);
                if (!configuredElement.IsSameState(mecopy))
                {
                    hw.InitializeDll();
                    hw.UpdateHardwareParameters(configuredElement, mecopy);
                    hw.UninitializeDll();
                }
            }
            else if (mecopy is ModelDeviceGpib)
            {
                ModelDeviceGpib gpibDevice = mecopy as ModelDeviceGpib;

                ModelInterfaceGpibPci parentInterface = null;
                ModelElement parent = model.GetParent(element);
                if (parent != null)
                {
                    parentInterface = parent as ModelInterfaceGpibPci;
                }
                if (parentInterface != null)
                {
                    gpibDevice.LastKnownParentVisaName = parentInterface.VisaName;
                    gpibDevice.LastKnownParentSiclInterfaceId = parentInterface.SiclInterfaceId;

                    bool callIDN = true;

                    var origModelDevice = model.FindElementByVisaName(gpibDevice.VisaName) as ModelDevice;
                    var origDeviceAsGpib = origModelDevice as ModelDeviceGpib;
                    // we are checking to see if the failure is due to the agent not sending autoscan disabled.  In this case the
                    // fields in the device will be unknown.

                    if(origModelDevice != null && !string.IsNullOrEmpty(origModelDevice.FirmwareRevision))
                    {
                        if (origModelDevice.Manufacturer == "<unknown>")
                        {
                            // if IDN has already failed more than once, don't bother trying again;
                            // clear any failure and keep the previously known identification.
                            if(origDeviceAsGpib.IdnFailCount > 1)
                            {
                                // clear any failure and don't call IDN
                                callIDN = false;
                                gpibDevice.Failed = false;
                                gpibDevice.Warning = false;
                                gpibDevice.FailedReason = string.Empty;
                                gpibDevice.WarningReason = string.Empty;
                                gpibDevice.AutoIdentify = false;

                                gpibDevice.Manufacturer = origModelDevice.Manufacturer;
                                gpibDevice.ModelNumber = origModelDevice.ModelNumber;
                                gpibDevice.SerialNumber = origModelDevice.SerialNumber;
                                gpibDevice.FirmwareRevision = origModelDevice.FirmwareRevision;
                            }
                        }
                        else
                        {
                            // clear any failure and don't call IDN.  We verified due to MitigationGpibAUTOPOLLDisabled
                            // when applied
                            callIDN = false;
                            gpibDevice.Failed = false;
                            gpibDevice.Warning = false;
                            gpibDevice.FailedReason = string.Empty;
                            gpibDevice.WarningReason = string.Empty;

                            if(string.IsNullOrEmpty(gpibDevice.Manufacturer) || string.IsNullOrEmpty(gpibDevice.ModelNumber))
                            {
                                gpibDevice.Manufacturer = origModelDevice.Manufacturer;
                                gpibDevice.ModelNumber = origModelDevice.ModelNumber;
                                gpibDevice.SerialNumber = origModelDevice.SerialNumber;
                                gpibDevice.FirmwareRevision = origModelDevice.FirmwareRevision;
                            }
                        }
                    }

                    // If there are open session(s) on this device, we'll
                    // leave off the call to query IDN.  It can cause problems
                    // for already running sessions.
                    if (gpibDevice.OpenSessionCount > 0)
                    {
                        callIDN = false;
                        gpibDevice.Failed = false;
                        if (_log != null)
                        {
                            _log.Message(string.Format("{0}: {1} is verified because it has {2} open session(s).", LogUtils.MethodName(this), gpibDevice.VisaName, gpibDevice.OpenSessionCount));
                        }
                    }

                    if ((callIDN || gpibDevice.IsManuallyVerify) && gpibDevice.AutoIdentify)
                    {
                        var deviceData = new DeviceIdentifyingData();
                        if (SynchronousIoMode)
                        {
                            GetDeviceAttributes(gpibDevice.VisaName, deviceData);
                        }
                        else
                        {
                            GetDeviceAttributesTimed(gpibDevice.VisaName, deviceData, AsynchronousIoTimeoutMilliseconds);
                        }

                        gpibDevice.FailedReason = deviceData.FailedReason;
                        gpibDevice.WarningReason = deviceData.WarningReason;

                        gpibDevice.Failed = !string.IsNullOrEmpty(deviceData.FailedReason);
                        gpibDevice.Warning = !string.IsNullOrEmpty(deviceData.WarningReason);

                        if (!gpibDevice.Failed && !gpibDevice.Warning)
                        {
                            gpibDevice.Manufacturer = deviceData.Manufacturer;
                            gpibDevice.ModelNumber = deviceData.ModelNumber;
                            gpibDevice.SerialNumber = deviceData.SerialNumber;
                            gpibDevice.FirmwareRevision = deviceData.FirmwareRevision;
                        }
                        else
                        {
                            gpibDevice.Manufacturer = "<unknown>";
                            gpibDevice.ModelNumber = "<unknown>";
                            if(origDeviceAsGpib == null || origDeviceAsGpib.IdnFailCount == 0)
                                gpibDevice.SerialNumber = Guid.NewGuid().ToString();
                            gpibDevice.IdnFailCount++;
                            gpibDevice.FirmwareRevision = "<unknown>";
                            gpibDevice.FailedReason = string.Empty;
                            gpibDevice.WarningReason = string.Empty;
                            // clear the failure flags too, otherwise a failure set on timeout
                            // would never be cleared.
                            gpibDevice.Failed = false;
                            gpibDevice.Warning = false;
                        }
                    }
                }
                else
                {
                    gpibDevice.Failed = true;
                    gpibDevice.FailedReason = "No parent interface was found for this device.";
                }
            }
            else
            {
                mecopy.FailedReason = "This is not a valid element for this agent.";
                if (_log != null)
                    _log.Error(mecopy.FailedReason, LogUtils.MethodName(this));

            }
            if (mecopy is ModelDevice)
            {
                // BlackListConfigState will apply 2 flags.  It will apply IdnQueryBlocked
                // needed to avoid the issue seen in LA-32966 on N5242A, and it will apply
                // GpibAUTOPOLLDisabled to fix errors seeing in an bad built ESG (LA-33758).
                InternalAgentMitigationAdapter mitigationAdapter = _container.Resolve<InternalAgentMitigationAdapter>();
                if(mitigationAdapter != null)
                    mitigationAdapter.ApplyMitigations(mecopy as ModelDevice);
            }

            return mecopy;
        }

        /// <summary>query device ID string and extract attributes with a hard timeout limit</summary>
        /// <param name="visaAddress">VISA address (GPIB)</param>
        /// <param name="deviceData">A device info object whose FailedReason and WarningReason properties are populated.</param>
        /// <param name="timeoutMs">time limit to wait for the query thread</param>
        private void GetDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            var thd = new Thread(() =>
            {
                try
                {
                    GetDeviceAttributes(visaAddress, deviceData);
                }
                catch (ThreadInterruptedException)
                {
                    deviceData.FailedReason = "Thread interrupted while getting device attributes";
                    if (_log != null)
                        _log.Error(string.Format("ThreadInterruptException while processing {0}",visaAddress), LogUtils.MethodName(this));
                }
            });

            var timer = new Stopwatch();
            timer.Restart();
            thd.IsBackground = true;
            thd.Start();

            if (!thd.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout while getting device attributes";
                if (_log != null)
                    _log.Error(string.Format("Timeout while getting device attributes of {0}", visaAddress), LogUtils.MethodName(this));
            }

            timer.Stop();
            if (deviceData.FailedReason == string.Empty)
            {
                if (_log != null)
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} IDN = {3}", LogUtils.MethodName(this), timer.ElapsedMilliseconds, visaAddress, deviceData.IdnString));
            }
            else
            {
                if (_log != null)
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} failed - {3}", LogUtils.MethodName(this), timer.ElapsedMilliseconds, visaAddress, deviceData.FailedReason));
            }
            if (deviceData.WarningReason != string.Empty)
            {
                if (_log != null)
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} warning - {3}", LogUtils.MethodName(this), timer.ElapsedMilliseconds, visaAddress, deviceData.WarningReason));
            }

        }

        /// query device ID string and extract attributes
        /// <param name="visaAddress">VISA address of device, e.g. GPIB</param>
        /// <param name="deviceData">A device info object whose FailedReason and WarningReason properties are populated.</param>
        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            try
            {
				var ioClientFactory = _container.Resolve<IIORemoteClientFactory>();
				IIORemoteClient ioClient = ioClientFactory.GetRemoteAgilentVisaClient();
				try
				{
				if(ioClient != null)
				{
					ioClient.SetUseAgilentVisa(true);
					int status = VisaBase.VI_ERROR_IO; // default to failure
					int viDefaultRm;
					status = ioClient.ViOpenDefaultRM(out viDefaultRm);
					try
					{
					if (status >= VisaBase.VI_SUCCESS)
					{
						int viSession;
						status = ioClient.ViOpen(viDefaultRm, visaAddress, 0, 0, out viSession);
						if (status >= VisaBase.VI_SUCCESS)
						{
							ioClient.ViSetAttribute(viSession, VisaBase.VI_ATTR_TMO_VALUE, 2000);	// that's ms
							// read IDN
                            // AF_VIRTUAL_GPIB or any agent used with it will never have autofilldispatches
                            // on IDN retries so send false for autoFillDispatchesOnFailure
							try
							{
								deviceData.ReadAndParseIdnStringData(ioClient, viSession, visaAddress,false);
							}
							finally
							{
								ioClient.ViClose(viSession);
							}

							if (!string.IsNullOrEmpty(deviceData.Manufacturer) && string.IsNullOrEmpty(deviceData.FirmwareRevision))
							{
								deviceData.FirmwareRevision = "<unknown>";
							}
						}
						else
						{
							if (_log != null)
								_log.Message(string.Format("{0}: viOpen({1}) ERROR", LogUtils.MethodName(this), visaAddress));
							deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(status);
						}
					}
					else
					{
						deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(status);
					}
					}
					finally
					{
					ioClient.ViClose(viDefaultRm);
					}
				}
				}
				finally
				{
				ioClientFactory.UngetRemoteClient(ioClient);
				}
            }
			catch (Exception ex)
			{
				deviceData.FailedReason = string.Format("{0} threw an exception: {1}", LogUtils.MethodName(this), ex);
			}
        }

        /// <summary>do manual verify</summary>
        /// <param name="model">configuration model (interface and device elements)</param>
        /// <param name="element">model element to be verified</param>
        /// <returns>input element with verified member updated</returns>
        public ModelElement DoManuallyVerify(ModelElement element, AceModelRestricted model)
        {
            //IsManuallyVerify is only a flag until we know if the device is present, then we can disable IDN queries with mitigation flag if no response
            var manualDevice = element as ModelDeviceGpib;
            if (manualDevice != null)
                manualDevice.IsManuallyVerify = true;
            element = DoVerify(element, model);
            return element;
        }
        #endregion

        #region IManualAdd and Edit Functions

        /// <summary>Get list of devices that this agent can manually add</summary>
        /// <remarks>only with this agent, only interfaces require manual add</remarks>
        /// <param name="model">configuration model</param>
        /// <returns>list of manually addable interfaces</returns>
        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            return new List<string>();
        }

        /// <summary>Get manual add parameters of a device that can be manually added, for guided UI</summary>
        /// <remarks>A map of name-value pairs for guided UI Add</remarks>
        /// <param name="deviceName">name of device to be manually added</param>
        /// <param name="model">configuration model</param>
        /// <returns>map</returns>
        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            return new ArgMap();
        }

        /// <STKTermsExempt title="VISA name" reason="3rd party concept in Visa library"/>
        /// <summary>
        /// construct an element from a name and key-value parameter set
        /// </summary>
        /// <returns>model element</returns>
        public ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model)
        {
            //Hard code to try both Interface and and Device
            const string interfaceGUIKeyword = "GPIB-PCI interface";
            const string deviceGUIKeyword = "GPIB instrument";

            ModelElement element = null;

            IEnumerable parameterList = ArgMap.DeepNames(parameters);
            string key = parameters.GetString("PersistentId", string.Empty);
            if (name.StartsWith(interfaceGUIKeyword, StringComparison.InvariantCultureIgnoreCase))
            {
                var rawData = new InterfaceDataRecord(key);
                foreach (object pObj in parameterList)
                {
                    string p = pObj as string;
                    if (p != null)
                    {
                        string value = parameters.GetString(p);
                        rawData.AddProperty(p, value);
                    }
                }
                element = ReconstituteInterface(rawData);
            }
            else if (name.StartsWith(deviceGUIKeyword, StringComparison.InvariantCultureIgnoreCase))
            {
                var rawData = new DeviceDataRecord(key);
                foreach (object pObj in parameterList)
                {
                    string p = pObj as string;
                    if (p != null)
                    {
                        string value = parameters.GetString(p);
                        rawData.AddProperty(p, value);

                    }
                }
                element = ReconstituteDevice(rawData);
            }
            return element;
        }

        /// <summary>Get list of modeled components that are editable</summary>
        /// <remarks>from edit function interface, not UI interface</remarks>
        /// <param name="model">configuration model</param>
        /// <returns>list of names of editable devices</returns>
        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            var newInterfaces = new List<string>();

            // need to prepend the interface keyword to the names as the only way to identify the
            // interface with the edit function
            var matching = model.GetInterfaces()
                .Where(e => e is ModelInterfaceGpibPci)
                .Select(e => string.Format("{0} {1}", interfaceGUIKeyword, e.VisaName))
                .ToList();

            newInterfaces.AddRange(matching);

            return newInterfaces;
        }

        /// <summary>Get edit structure for a specific device.</summary>
        /// <param name="editName">The device's name</param>
        /// <param name="model">configuration model</param>
        /// <returns>parameter edit structure for external UI.</returns>
        public ArgMap GetEditableParameters(string editName, AceModelRestricted model)
        {
            ArgMap parameters = new ArgMap();
            ModelInterface intfc = null;
            string identifier = string.Empty;

            if (editName.StartsWith(interfaceGUIKeyword, StringComparison.InvariantCultureIgnoreCase))
            {
                identifier = editName.Replace(interfaceGUIKeyword, string.Empty).Trim();
                ModelElement element = model.FindElementByVisaName(identifier);

                if (element == null)
                    return parameters;

                intfc = element as ModelInterfaceGpibPci;

                var takenGpibAddresses = GetUsedGpibAddresses(intfc, model);
                parameters = ApiRepresentationGpibPci.MakeInterfaceParameters(this, (ModelInterfaceGpibPci)element, takenGpibAddresses);

                InternalAgentMitigationAdapter mitigationAdapter = _container.Resolve<InternalAgentMitigationAdapter>();

                bool defaultAutoPollStateOn = true;
                if(mitigationAdapter.IsMitigationRequired(intfc, "Mitigation_GpibAutoScanDisabled_Id"))
                    defaultAutoPollStateOn = false;

                parameters["DefaultAutoPolState"] = defaultAutoPollStateOn;
                parameters["LockedByInstrument"] = element.StaticallyDefined && element.Failed;
            }
            // else device is not used in edit
            else if (_log != null)
                _log.Error(string.Format("Don't know how to edit '{0}'", editName), LogUtils.MethodName(this));

            return parameters;
        }

        /// <summary>Update a device's parameters and return the edited element.</summary>
        /// <param name="editableElement">edit structure for one device</param>
        /// <param name="parameters">parameters map to be applied</param>
        /// <returns>newly created element</returns>
        public ModelElement UpdateParameters(ModelElement editableElement, ArgMap parameters)
        {
            throw new NotSupportedException("Updating parameters is not supported by this agent.");
        }

        /// <summary>Delete a device from the current model</summary>
        /// <param name="name">visa address of the device to be deleted</param>
        /// <param name="model">configuration model</param>
        /// <returns>revised model</returns>
        public List<ModelElement> DeleteDevice(string name, AceModelRestricted model)
        {
            return DefaultDeleteAction.DefaultDeleteDevice(name, model);
        }
        #endregion

        #region IAdvertiseMessages

        public List<MessageRecord> GetAnnouncements(AceModelRestricted model)
        {
			ModelElement[] elements = model.GetElementsForAgent(AgentId);

            var returnValue = new List<MessageRecord>();
            foreach (ModelElement element in elements)
            {
                if (element is ModelDeviceGpib)
                {
                    var messages = element.MitigationMessages.GetAllMessages();
                    var filteredMessages = messages.Where(r => r.MessageId == "Mitigation_GpibAutoScanDisabled_Id");
                    int count = filteredMessages.Count();
                    if (count > 1)
                    {
                        var firstMessage = filteredMessages.First();
                        var mitigationMessage = new MessageRecord(firstMessage.MessageId, "Mitigation_MultipleGpibAutoScanDisabled_Format");
                        mitigationMessage.Context = firstMessage.Context;
                        mitigationMessage.Parameters.AddRange(firstMessage.Parameters);
                        returnValue.Add(mitigationMessage);

                        var otherMessages = messages.Where(r => r.MessageId != "Mitigation_GpibAutoScanDisabled_Id");
                        returnValue.AddRange(otherMessages);
                    }
                    else
                    {
                        returnValue.AddRange(messages);
                    }
                }
            }
            return returnValue;
        }
        #endregion

        #region private methods

        /// <summary>create a list of used GPIB addresses</summary>
        /// <param name="thisInterface">model element</param>
        /// <param name="model">configuration model</param>
        /// <returns>list of (primary, secondary) address pairs in use</returns>
        private List<Tuple<int, int>> GetUsedGpibAddresses(ModelElement thisInterface, AceModelRestricted model)
        {
            var usedGpibAddresses = new List<Tuple<int, int>>();
            if (thisInterface == null)
                return usedGpibAddresses;

            ModelElement[] children = model.GetChildren(thisInterface);
            foreach (ModelElement child in children)
            {
                if (child is ModelDeviceGpib)
                {
                    var gpibDevice = child as ModelDeviceGpib;
                    var addresses = new Tuple<int, int>(gpibDevice.PrimaryAddress, gpibDevice.SecondaryAddress);
                    usedGpibAddresses.Add(addresses);
                }
            }
            ModelInterfaceGpibPci gpibInterface = thisInterface as ModelInterfaceGpibPci;
            if (gpibInterface != null)
            {
                Tuple<int, int> interfaceAddress = new Tuple<int, int>(gpibInterface.BusAddress, -1);
                usedGpibAddresses.Add(interfaceAddress);
            }

            return usedGpibAddresses;
        }
        #endregion

        private static void ExtractAgilent488InterfacePropertiesFromNVPairs(InterfaceDataRecord raw, ModelInterfaceGpibPci intfc)
        {
            intfc.Agilent488AUTOPOLL = raw.GetBool("Agilent488AUTOPOLL");
            intfc.Agilent488EOSChar = raw.GetInt("Agilent488EOSChar");
            intfc.Agilent488EOSrd = raw.GetBool("Agilent488EOSrd");
            intfc.Agilent488EOSwrt = raw.GetBool("Agilent488EOSwrt");
            intfc.Agilent488EOT = raw.GetBool("Agilent488EOT");
            intfc.Agilent488SRE = raw.GetBool("Agilent488SRE");

            int ppollTimeIndex = raw.GetLeadingInt("Agilent488PPollTime", -1);
            if (ppollTimeIndex < 0 || ppollTimeIndex >= AgentKeys.Agilent488PPollTimeRange.GetLength(0))
                ppollTimeIndex = 0;
            intfc.Agilent488PPollTime = AgentKeys.Agilent488PPollTimeRange[ppollTimeIndex];

            int tmoIndex = raw.GetLeadingInt("Agilent488TMO", -1);
            if (tmoIndex < 0 || tmoIndex >= AgentKeys.Agilent488TMORange.GetLength(0))
                tmoIndex = 13;
            intfc.Agilent488TMO = AgentKeys.Agilent488TMORange[tmoIndex];

            int timingIndex = 1;
            int timingValue = raw.GetLeadingInt("Agilent488Timing", -1);
            if (timingValue > 0)
            {
                timingIndex = AgentKeys.Agilent488TimingRange.GetLength(0);
                while (timingIndex > 0)
                {
                    timingIndex--;
                    int timingNumber = ConfigDataRecord.ParseLeadingInt(AgentKeys.Agilent488TimingRange[timingIndex], 0);
                    if (timingNumber >= timingValue)
                        break;
                }
            }
            intfc.Agilent488Timing = AgentKeys.Agilent488TimingRange[timingIndex];
        }

        private static void AddAgilent488InterfacePropertiesAsNVPairs(InterfaceDataRecord raw,
            ModelInterfaceGpibPci specificIntfc)
        {
            raw.AddProperty("Agilent488BoardNumber", specificIntfc.Agilent488BoardNumber.ToString());
            raw.AddProperty("Agilent488AUTOPOLL", specificIntfc.Agilent488AUTOPOLL.ToString());
            raw.AddProperty("Agilent488EOSChar", specificIntfc.Agilent488EOSChar.ToString());
            raw.AddProperty("Agilent488EOSrd", specificIntfc.Agilent488EOSrd.ToString());
            raw.AddProperty("Agilent488EOSwrt", specificIntfc.Agilent488EOSwrt.ToString());
            raw.AddProperty("Agilent488EOT", specificIntfc.Agilent488EOT.ToString());
            raw.AddProperty("Agilent488PPollTime", specificIntfc.Agilent488PPollTime.ToString());
            raw.AddProperty("Agilent488SRE", specificIntfc.Agilent488SRE.ToString());
            raw.AddProperty("Agilent488Timing", specificIntfc.Agilent488Timing.ToString());
            raw.AddProperty("Agilent488TMO", specificIntfc.Agilent488TMO.ToString());
        }
    }
}
