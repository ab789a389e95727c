namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibRemote
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using Agilent.ACE2.CommonUtilities;
    using Agilent.ACE2.Shared.BusinessLogic;
    using Agilent.ACE2.Shared.DataStore;
    using Agilent.ACE2.Shared.Discovery;
    using Agilent.ACE2.Shared.Interface_Definitions;
    using Agilent.ACE2.Shared.RemoteAPI;
    using Agilent.ACE2.Shared.Utilities;
    using Agilent.ACE2.SharedNames;
    using Agilent.Tlo.Kf.Comm;
    using Connectivity.CommonOsAbstractions;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Unity;

    /// <summary>
    /// This is the Prism Module that handles module (assembly) initialization for this API.
    /// In this case remote GPIB.
    /// </summary>
    public class IoAgentModuleGpibRemote : 
        IoAgentBase,
        IBasicAgent, 
        IModule,
        IDiscoveryStrategySlow, 
        IVerifyStrategy,
        IInterfaceAgent, 
        IManuallyAdd,
        IFindAvailableRemoteDevices
    {
        #region Module Private Data Members
        private const string RemoteGpibInterfaceDisplayString = "Remote GPIB interface";

        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceGpibRemote).Name;
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceGpib).Name;

        private IUnityContainer _container;
        private IAceLog _log;
        private InterfaceIdManager _visaIdManager;
        private InterfaceIdManager _siclIdManager;
        private LUManager _luManager;

        // for providing progress information used by IFindAvailableRemoteDevices interface implementations
        private Action<RemoteInfo> progressCallback = null;

        private string _lanProtocol = "Automatic";
        #endregion

        /// <summary>
        /// Construct (but not Initialize) this module.
        /// </summary>
        /// <param name="container">Prism container to be used.</param>
        public IoAgentModuleGpibRemote(IUnityContainer container)
        {
            _container = container;
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// Returns the agent's id for use outside of actual agent objects.
        /// </summary>
        /// <returns></returns>
        public static string GetAgentId()
        {
            return "IoAgentGpibRemote";
        }

        /// <summary>
        /// Return the driver name for Tulip model elements.
        /// </summary>
        /// <returns></returns>
        public static string GetTulipDriverName()
        {
            return "agtRemoteGpib";
        }

        /// <summary>
        /// Static method for getting the VISA interface type string for this interface, when
        /// the corresponding non-static method is unavailable.
        /// </summary>
        /// <returns>The VISA interface type string.</returns>
        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.Gpib);
        }

        /// <summary>
        /// Static method for getting the default setting for manual configuration export, when
        /// the corresponding non-static method is unavailable.
        /// </summary>
        /// <returns>The default export setting.</returns>
        public static bool GetEnableExportDefault()
        {
            return true;
        }

        /// <summary>
        /// Static method for getting the priority for auto-configuration among multiple choices, when
        /// the corresponding non-static method is unavailable.
        /// </summary>
        /// <returns>The priority number (lower is higher priority).</returns>
        public static int GetAutoConfigPriority()
        {
            return -100;
        }

        /// <summary>
        /// Hardware module discovery modules can select between synchronous
        /// and asynchronous hardware methods.
        /// </summary>
        public bool SynchronousIoMode { get; set; }

        /// <summary>
        /// When asynchronous hardware methods are used, this is the maximum amount
        /// of time (in milliseconds) to wait for the operation to complete before 
        /// returning control to the caller.
        /// </summary>
        public int AsynchronousIoTimeoutMilliseconds { get; set; }

        #region Module Interface Agent Public Member Variable
        public string AgentId
        {
            get { return GetAgentId(); }
        }
        #endregion

        public void Initialize()
        {
            if (null == _container)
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
                _container.RegisterType<IConfigDll, HwConfigGpibRemote>(AgentId, new ContainerControlledLifetimeManager());
            }

            _container.RegisterInstance<IBasicAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IDiscoveryStrategySlow>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IInterfaceAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IManuallyAdd>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IFindAvailableRemoteDevices>(AgentId, this, new ContainerControlledLifetimeManager());

            _luManager = _container.Resolve<LUManager>();
            _visaIdManager = _container.Resolve<InterfaceIdManager>("VISAInterfaceIds");
            _siclIdManager = _container.Resolve<InterfaceIdManager>("SICLInterfaceIds");
        }

        #region Private Interface Methods for Discovery

        /// <summary>
        /// Discover the remote GPIB interfaces and the devices attached to them.
        /// </summary>
        /// <param name="discoveryRoot">The interface to discover, or null to discover all interfaces.</param>
        /// <param name="model">The existing model.</param>
        public List<ModelElement> DoDiscoverySlow(ModelElement discoveryRoot, AceModelRestricted model)
        {
            List<ModelElement> list = new List<ModelElement>();

            ModelInterfaceGpibRemote intfc = discoveryRoot as ModelInterfaceGpibRemote;

            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                try
                {
                    ModelElement[] gpibElements = model.GetInterfaces();
                    if (intfc != null)
                    {
                        InterfaceDoDiscovery(hw, intfc, model, list);
                    }
                    else
                    {
                        // go through all configured interfaces of our type
                        foreach (ModelElement i in gpibElements)
                        {
                            InterfaceDoDiscovery(hw, i, model, list);
                        }
                    }
                }
                finally
                {
                    hw.UninitializeDll();
                }
            }

            return list;
        }

        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, AceModelRestricted model, List<ModelElement> list)
        {
            ModelInterfaceGpibRemote intfc = modelInterface as ModelInterfaceGpibRemote;

            if (null != intfc)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: finding devices on {1}.", 
                        LogUtils.MethodName(this, 1), modelInterface));
                }

                ModelInterfaceGpibRemote lintfc = (ModelInterfaceGpibRemote)intfc.MakeCopy();

                // this fix ensures that the old semantics of LAN levels configured via the 
                // ePA GUI are newly enforce. Specifically, the LocalLANName is referenced in 
                // place of the TcpipInterfaceId as is normally required for the new API.
                if (string.IsNullOrEmpty(lintfc.TcpipInterfaceId) && 
                    !string.IsNullOrEmpty(lintfc.LocalLANName))
                {
                    foreach (ModelElement e in model.GetAllElements())
                    {
                        ModelInterfaceTcpip tcp = e as ModelInterfaceTcpip;
                        if (tcp != null && 
                            (tcp.SiclInterfaceId == lintfc.LocalLANName))
                        {
                            lintfc.TcpipInterfaceId = tcp.VisaName;
                            break;
                        }
                    }
                }

                // add the interface to the model
                list.Add(lintfc);

                FindAndUpdateDevices(hw, list, intfc, model);
            }
        }

        // Search for devices and move them into the saved 
        // device collection as needed.
        private void FindAndUpdateDevices(
            IConfigDll hw, 
            List<ModelElement> list, 
            ModelInterface interfaceElement,
            AceModelRestricted model)
        {
            List<ModelDeviceGpib> savedDevices = new List<ModelDeviceGpib>();

            // save a collection of currently configured devices in interfaces
            foreach (ModelElement device in model.GetChildren(interfaceElement))
            {
                ModelDeviceGpib dev = device as ModelDeviceGpib;
                if (null != dev)
                {
                    ModelDeviceGpib copy = (ModelDeviceGpib)dev.MakeCopy();
                    savedDevices.Add(copy);
                }
            }

            List<ModelDevice> foundDevices;

            if (interfaceElement.AutoDiscoverDevices)
            {
                // Start a list of devices found but not claimed by a saved device
                foundDevices = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));
            }
            else
            {
                // just use the device in the test station
                foundDevices = new List<ModelDevice>(savedDevices);
            }

            // See if any of the currently saved devices should be updated with
            // newly found device info. This moves them from consideration as
            // a newly found device.
            foreach (ModelDeviceGpib savedDevice in savedDevices)
            {
                ModelDevice found = null;
                foreach (ModelDevice newDevice in foundDevices)
                {
                    if (newDevice.IsEquivalent(savedDevice))
                    {
                        // update the saved entry
                        ModelDeviceGpib copy = (ModelDeviceGpib)savedDevice.MakeCopy();
                        copy.Verified = false;
                        copy.Failed = false;
                        copy.Deleted = false;

                        list.Add(copy);

                        // keep a record of our found object rip because of a match
                        found = newDevice;

                        // stop looking
                        break;
                    }
                }

                // Check if no entry was found that matched the saved device entry
                if (null == found)
                {
                    // We are grabbing the non-auto configured device in interface here to report as error
                    ModelDeviceGpib failedCopy = (ModelDeviceGpib)savedDevice.MakeCopy();
                    failedCopy.Failed = true;

                    list.Add(failedCopy);
                }
                else
                {
                    // remove the found (now verified) device from the list of new device entries
                    foundDevices.Remove(found);
                }
            }

            // Add the rest (newly found devices)
            foreach (ModelDevice newDevice in foundDevices)
            {
                newDevice.ParentId = interfaceElement.PersistentId;
                newDevice.AgentName = interfaceElement.AgentName;
                newDevice.Parent = interfaceElement;

                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1} is new", 
                        LogUtils.MethodName(this, 1), newDevice));
                }
                list.Add(newDevice);
            }
        }

        #endregion

        #region Private Interface Methods for Making / Unmaking ModelElements

        public string AgentName
        {
            get { return GetAgentId(); }
        }

        public string VisaIntfTypeString
        {
            get { return GetVisaIntfTypeString(); }
        }

        public bool EnableExportDefault
        {
            get { return GetEnableExportDefault(); }
        }

        public int AutoConfigurePriority
        {
            get { return GetAutoConfigPriority(); }
        }

        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            string intfType = raw.GetString("Interface");
            string agentName = raw.GetString("AgentName");    // query this if we've been extended
            if (agentName == string.Empty)
            {
                agentName = AgentId;
            }

            bool handled = false;

            // NOTE: no reconstituion needed - configd does it
            if ((agentName == AgentId) && (intfType == GetTulipDriverName()))
            {
                handled = true;
            }

            return handled;
        }

        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            string intfType = raw.GetString("Interface");
            string visaAddress = raw.GetString("VisaAddress").ToUpper();
            string agentName = raw.GetString("AgentName");    // query this if we've been extended
            if (agentName == string.Empty)
            {
                agentName = AgentId;
            }

            bool handled = false;

            // NOTE: no reconstituion needed - configd does it
            string recordType = raw.GetString("RecordType");
            if (recordType == "Instrument")
            {
                if ((agentName == GetAgentId()) &&
                        visaAddress.Contains("GPIB") &&
                        !visaAddress.Contains("VISAINTFRSRC")) // Some assumption that the interface agent only gets called to auto-detect a gpib remote device at or above the USBTMC boundary and not in some enclosed resource.
                {
                    handled = true;
                }
            }
            else
            {
                if ((agentName == AgentId) && (intfType == GetTulipDriverName()))
                {
                    handled = true;
                }
            }

            return handled;
        }

        /// <summary>
        /// Rebuild a device already configured in VISA.
        /// The arg contains the parameters needed to fully reconstitute the interface.
        /// </summary>
        /// <param name="raw">Configd key-value pairs for this interface.</param>
        /// <returns>A valid ModelInterface</returns>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (null == raw)
            {
                return null;
            }

            if (!CanReconstituteThis(raw))
            {
                return null;
            }

            ModelInterfaceGpibRemote intfc = new ModelInterfaceGpibRemote();

            // Now load up the common elements of the interface
            ExtractCommonInterfacePropertiesFromNVPairs(raw, intfc);

            // Now pull out model-specific members
            intfc.Hostname = raw.GetString("Hostname");
            intfc.RemoteSiclIntf = raw.GetString("RemoteSiclIntf");
            
            intfc.LocalLANName = raw.GetString("LocalLANName");   // This is a SICL en name
            intfc.LANName = raw.GetString("LANName");
            intfc.TcpipInterfaceId = raw.GetString("TcpipInterfaceId");

            // Load the Agilent 488 specific interface properties.
            ExtractAgilent488InterfacePropertiesFromNVPairs(raw, intfc);

            intfc.Dirty = false;

            return intfc;
        }

        /// <summary>
        /// Rebuild a device already configured in VISA.
        /// The arg contains the parameters needed to fully reconstitute the device.
        /// </summary>
        /// <param name="raw">Configd key-value pairs for this device.</param>
        /// <returns>A valid ModelDevice</returns> 
        /// <remarks>Called by Reconstruction function of IConfigDll (TulipConfig).</remarks>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstituteThis(raw))
            {
                return null;
            }

            ModelDeviceGpib dev = new ModelDeviceGpib(GetAgentId());

            // First set any common device elements
            ExtractCommonDevicePropertiesFromNVPairs(raw, dev);

            // see if configd told us the primary and secondary addresses
            dev.PrimaryAddress = raw.GetInt("PrimaryAddress", -1);
            dev.SecondaryAddress = raw.GetInt("SecondaryAddress", -1);

            // Some configuration files don't support both primary and secondary
            // addresses so extract them from the remote VISA string if needed.
            if (dev.PrimaryAddress == -1)
            {
                // Extract the primary and secondary addresses from the VISA address.
                string visaAddress = raw.GetString("VisaAddress");
                VisaInfo visaInfo = new VisaInfo(visaAddress);
                dev.PrimaryAddress = visaInfo.GetNumericParam(0, -1);
                dev.SecondaryAddress = visaInfo.GetNumericParam(1, -1);
            }

            if (null == dev.PersistentId)
            {
                dev.PersistentId = raw.GetString("PersistentId"); 
            }

            return dev;
        }

        /// <summary>
        /// Create a representation of a generic VISA interface (e.g. whether GPIB, USB, etc.)
        /// </summary>
        /// <param name="intfc"></param>
        /// <returns>The key-value pair object that represents this interface in Configd.</returns>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (null == intfc)
            {
                return null;
            }

            // Start with a blank object and add the elements that make up a VISA interface.
            InterfaceDataRecord raw = new InterfaceDataRecord(intfc.PersistentId);
            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, raw);
                raw.AddProperty("AgentName", AgentId);
                raw.AddProperty("VisaIntfType", VisaIntfTypeString);
            }

            // Allow the inheriting interface to add any additional information
            ModelInterfaceGpibRemote specificIntfc = intfc as ModelInterfaceGpibRemote;
            if (specificIntfc != null)
            {
                raw.AddProperty("Hostname", specificIntfc.Hostname);
                raw.AddProperty("RemoteSiclIntf", specificIntfc.RemoteSiclIntf);
                raw.AddProperty("LocalLANName", specificIntfc.LocalLANName); // SICL en
                raw.AddProperty("LANName", specificIntfc.LANName);
                raw.AddProperty("TcpipInterfaceId", specificIntfc.TcpipInterfaceId);

                // Save the Agilent 488 specific interface properties.
                AddAgilent488InterfacePropertiesAsNVPairs(raw, specificIntfc);
            }

            return raw;
        }


        /// <summary>
        /// Create a representation of a device attached to a GPIB interface that is suitable for storage in the Configd repository.
        /// </summary>
        /// <param name="device"></param>
        /// <returns>The key-value pair object to be stored in Configd for this device.</returns>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (null == device)
            {
                return null;
            }

            // Start with a blank object and add the elements that make up a VISA device.
            DeviceDataRecord raw = new DeviceDataRecord(device.ParentId);
            if (device is ModelDeviceGpib)
            {
                AddCommonDevicePropertiesAsNVPairs(device, raw);
                raw.AddProperty("AgentName", AgentId);
                ModelDeviceGpib dev = device as ModelDeviceGpib;
                if (null != dev)
                {
                    raw.AddProperty("PrimaryAddress", dev.PrimaryAddress.ToString());
                    raw.AddProperty("SecondaryAddress", dev.SecondaryAddress.ToString());
                }
            }

            return raw;
        }

        /// <summary>
        /// Property - Automatically construct interfaces found on the VISA configuration. 
        /// </summary>
        /// <param name="model">The current model deals or empty model.</param>
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            // interfaces of this type are not auto-configured
            List<ModelInterface> unconfiguredInterfaces = new List<ModelInterface>();

            return unconfiguredInterfaces.ToArray();
        }


        /// <summary>
        /// fill out list with VISA interfaces configured in remote VISA but not currently
        /// in a data-store (model).
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model)
        {
            List<ModelInterface> unconfigured = new List<ModelInterface>();

            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);

            if (null != hw && null != model)
            {
                // this will make the related discovery calls that are our main purpose, here
                hw.InitializeDll();
            }
            else
            {
                return unconfigured.ToArray();
            }

            ModelElement[] configuredInterfaces = model.GetInterfaces();

            ModelInterface[] allPotentialInterfaces = hw.GetAvailableInterfaces();
            foreach (ModelInterface potentialIntfc in allPotentialInterfaces)
            {
                ModelInterfaceGpibRemote newIntfc = potentialIntfc as ModelInterfaceGpibRemote;
                bool foundInExisting = false;
                foreach (ModelElement configured in configuredInterfaces)
                {
                    ModelInterfaceGpibRemote configuredIntfc = configured as ModelInterfaceGpibRemote;
                    if ((configuredIntfc != null) 
                        && (configuredIntfc.AgentName == newIntfc.AgentName)
                        && configuredIntfc.IsEquivalent(newIntfc))
                    {
                        foundInExisting = true;
                        break;
                    }
                }
                if (!foundInExisting)
                {
                    unconfigured.Add(potentialIntfc);
                }
            }

            return unconfigured.ToArray();
        }



        /// <summary>
        ///  Indicate whether we can handle the current element.  This implementation
        /// determines whether the element is a ModelInterfaceGpibRemote or a ModelDeviceGpib.
        /// </summary>
        /// <param name="element">Model element to be verified.</param>
        /// <param name="model">model for context</param>
        /// <returns>Copy of the given element, with possibly updated identifying data.</returns>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            ModelElement rtn = element.MakeCopy();
            rtn.Verified = true;
            rtn.Failed = true;

            // skip the obvious hold steps and go for basic existence test
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                try
                {
                    hw.VerifyElement(rtn);
                }
                finally
                {
                    hw.UninitializeDll();
                }
            }

            if (rtn.Failed)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1} is not present.", LogUtils.MethodName(this, 1), rtn.VisaName));
                }
            }
            else if (rtn is ModelInterfaceGpibRemote)
            {
                // nothing else to do for interfaces.
            }
            else if (rtn is ModelDeviceGpib)
            {
                ModelDeviceGpib device = rtn as ModelDeviceGpib;
                ModelInterfaceGpibRemote intfc = null;

                // remember the current interface identity so old names can be mapped
                // to configured interfaces (upgrade tolerance)
                ModelElement parent = model.GetParent(element);

                // if the parent is not found or the current device isn't connected for any reason
                // it won't be "verified" and therfore will drop out of model later
                if (null != parent)
                {
                    intfc = parent as ModelInterfaceGpibRemote;
                }

                if (intfc != null)
                {
                    device.LastKnownParentVisaName = intfc.VisaName;
                    device.LastKnownParentSiclInterfaceId = intfc.SiclInterfaceId;

                    // Get the device attributes only when the device is new, e.g., device.FirmwareRevision is empty; otherwise, 
                    // it slows the discovery due to potential communication errors on some devices.  

                    bool runIdentCommand = true;
                    var modelDevice = (ModelDevice) model.FindElementByVisaName(device.VisaName);
                    if (null != modelDevice && 
                        !string.IsNullOrEmpty(modelDevice.FirmwareRevision))
                    {
                        runIdentCommand = false;
                        device.Failed = false;
                        device.Manufacturer = modelDevice.Manufacturer;
                        device.ModelNumber = modelDevice.ModelNumber;
                        device.SerialNumber = modelDevice.SerialNumber;
                        device.FirmwareRevision = modelDevice.FirmwareRevision;
                        device.FailedReason = string.Empty;
                        device.WarningReason = string.Empty;
                        device.Warning = false;
                    }

                    if (runIdentCommand && device.AutoIdentify)
                    {
                        DeviceIdentifyingData deviceData = new DeviceIdentifyingData();

                        if(SynchronousIoMode) GetDeviceAttributes(device.VisaName, deviceData);
                        else GetDeviceAttributesTimed(device.VisaName, deviceData, AsynchronousIoTimeoutMilliseconds);
                        
                        device.Manufacturer = deviceData.Manufacturer;
                        device.ModelNumber = deviceData.ModelNumber;
                        device.SerialNumber = deviceData.SerialNumber;
                        device.FirmwareRevision = deviceData.FirmwareRevision;
                        device.FailedReason = deviceData.FailedReason;
                        device.WarningReason = deviceData.WarningReason;
                        device.Failed = !String.IsNullOrEmpty(deviceData.FailedReason);
                        device.Warning = !String.IsNullOrEmpty(deviceData.WarningReason);
                        
                    }
                }
                else
                {
                    device.Failed = true;
                    device.FailedReason = "No parent interface was found for this device.";
                }
            }
            else
            {
                rtn.FailedReason = "This is not a valid element for this agent.";
                if (_log != null)
                {
                    _log.Error(rtn.FailedReason, LogUtils.MethodName(this, 1));
                }
            }

            return rtn;
        }

        private void GetDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            Thread getter = new Thread(() =>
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
                        _log.Error(string.Format("ThreadInterruptException while processing {0}", visaAddress), LogUtils.MethodName(this, 1));
                    }
                }
            });

            Stopwatch timer = new Stopwatch();
            timer.Restart();
            getter.IsBackground = true;
            getter.Start();
            if (false == getter.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout while getting device attributes";
                if (_log != null)
                {
                    _log.Error(string.Format("Timeout while getting device attributes of {0}", visaAddress), LogUtils.MethodName(this, 1));
                }
            }
            timer.Stop();

            if(deviceData.FailedReason == string.Empty)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} IDN = {3}",
                        LogUtils.MethodName(this, 1), timer.ElapsedMilliseconds, visaAddress, deviceData.IdnString));
                }
            }
            else
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} failed - {3}",
                        LogUtils.MethodName(this, 1), timer.ElapsedMilliseconds, visaAddress, deviceData.FailedReason));
                }
            }
            if (deviceData.WarningReason != string.Empty)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} warning - {3}",
                        LogUtils.MethodName(this, 1), timer.ElapsedMilliseconds, visaAddress, deviceData.WarningReason));
                }
            }
        }

        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            try
            {
                var remoteGpibClientFactory = _container.Resolve<IIORemoteClientFactory>();
                var client = remoteGpibClientFactory.GetRemoteAgilentVisaClient();
                if (null != client)
                {
                    client.SetUseAgilentVisa(true); // don't use the assembly bundled VISA library key user would have to install separately

                    int status = VisaBase.VI_ERROR_IO;
                    int viResourceMgr;
                    status = client.ViOpenDefaultRM(out viResourceMgr);
                    if (status >= VisaBase.VI_SUCCESS)
                    {
                        // try to open the instrument, and if successful, 
                        // try to get the IDN data making sure to always clean up
                        int viIoHandle;
                        status = client.ViOpen(viResourceMgr, visaAddress, 0, 0, out viIoHandle);
                        if (status >= VisaBase.VI_SUCCESS)
                        {
                            try
                            {
                                ((IVisaIo)client).ViSetAttribute(viIoHandle, VisaBase.VI_ATTR_TMO_VALUE, 2000); // relative to existing model requirements
                                deviceData.ReadAndParseIdnStringData(client, viIoHandle, visaAddress, false, 0, null);
                            }
                            catch (Exception e)
                            {
                                deviceData.FailedReason = string.Format("{0} threw an exception: {1}",
                                    LogUtils.MethodName(this, 1), e);
                            }
                            client.ViClose(viIoHandle);
                            if (!string.IsNullOrEmpty(deviceData.Manufacturer) &&
                                    string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                deviceData.FirmwareRevision = "<unknown>";
                            }
                        }
                        else
                        {
                            if (_log != null)
                            {
                                _log.Message(string.Format("{0}: viOpen({1}) ERROR",
                                    LogUtils.MethodName(this, 1), visaAddress));
                            }
                            deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(status);
                        }
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(status);
                    }

                    // now that the remote control has been released, try to clean up the per-client VISA objects
                    client.ViClose(viResourceMgr);
                }

                remoteGpibClientFactory.UngetRemoteClient(client);
            }
            catch (Exception e)
            {
                deviceData.FailedReason = string.Format("{0} threw an exception: {1}",
                    LogUtils.MethodName(this, 1), e);
            }
        }

        /// <summary>
        /// Return a list of string names uniquely describing each manual
        /// add interface that can be handled.
        /// </summary>
        /// <param name="model">The current data model.</param>
        /// <returns>List of descriptive names for manually-addable elements.</returns>
        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            return new List<string>() { RemoteGpibInterfaceDisplayString };
        }

        private void GetUsedVisaAndSiclIds(AceModelRestricted model, string baseVisaInterfaceName, out List<string> usedVisaIds, out List<string> usedSiclIds)
        {
            ModelElement[] usedGpibElements = model.GetInterfacesOfVisaType(baseVisaInterfaceName);
            usedVisaIds = new List<string>();
            usedSiclIds = new List<string>();
            for (int i = 0; i < usedGpibElements.Count(); ++i)
            {
                usedVisaIds.Add(usedGpibElements[i].VisaName);
                ModelInterface usedIntfc = usedGpibElements[i] as ModelInterface;
                if (usedIntfc != null && !string.IsNullOrEmpty(usedIntfc.SiclInterfaceId))
                {
                    usedSiclIds.Add(usedIntfc.SiclInterfaceId);
                }
            }
        }

        private List<string> GetAvailableTcpipAddresses(AceModelRestricted model)
        {
            ModelElement[] tcpipElements = model.GetInterfacesOfVisaType("TCPIP");
            List<string> tcpipNames = new List<string>();
            for (int i = 0; i < tcpipElements.Count(); ++i)
            {
                tcpipNames.Add(tcpipElements[i].VisaName);
            }

            return tcpipNames;
        }

        /// <summary>
        /// Given a string from GetManuallyAddableDevices(), return arguments that should be used
        /// to construct such device interface.
        /// <param name="deviceName">One of the strings returned from GetManuallyAddableDevices().</param>
        /// <param name="model">The data model.</param>
        /// <returns>ArgMap where each element is in format expected for ConstructElement() method.</returns>
        /// </summary>
        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            string methodName = LogUtils.MethodName(this, 1);

            if (_log != null)
            {
                _log.Message(string.Format("++{0} deviceName:{1}", methodName, deviceName));
            }
            
            ArgMap manualParams = new ArgMap();
            ModelInterfaceGpibRemote newIntfc = null;
            if (deviceName.StartsWith(RemoteGpibInterfaceDisplayString, StringComparison.InvariantCultureIgnoreCase))
            {
                string baseVisaInterfaceName = "GPIB";
                string baseSiclInterfaceName = "gpib";
                newIntfc = new ModelInterfaceGpibRemote();
                if (null == newIntfc)
                {
                    return manualParams;
                }

                // find a new, available tlo name
                List<string> usedVisaIds;
                List<string> usedSiclIds;
                GetUsedVisaAndSiclIds(model, baseVisaInterfaceName, out usedVisaIds, out usedSiclIds);

                int startIdx = 1;
                int endIdx = 255;
                string nextVisaName = "GPIB1";
                string nextSiclName = "gpib1";
                bool validNamesFound = false;
                for (int i = startIdx; i <= endIdx; ++i)
                {
                    nextVisaName = string.Format("{0}{1}", baseVisaInterfaceName, i.ToString());
                    nextSiclName = string.Format("{0}{1}", baseSiclInterfaceName, i.ToString());
                    if (false == usedVisaIds.Contains(nextVisaName) && false == usedSiclIds.Contains(nextSiclName))
                    {
                        newIntfc.VisaInterfaceId = nextVisaName;
                        newIntfc.SiclInterfaceId = nextSiclName;
                        validNamesFound = true;
                        break;
                    }
                }

                if (false == validNamesFound)
                {
                    return manualParams; 
                }
                // name assignment complete

                // don't break forward compaitbility
                newIntfc.StaticallyDefined = true;

                // make up an argmap
                manualParams = ApiRepresentationGpibRemote.MakeInterfaceParameters(this, newIntfc);
            }
            else
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0} deviceName:{1}, unknown device type", methodName, deviceName));
                }
            }

            return manualParams;

        }
        /// <summary>
        /// Given arguments like those returned by GetManualAddParameters, create an element.
        /// This will often be called by the agent's ConstructElement() method, but may be accessed
        /// separately via that interface.
        /// Note this assumes the parent interface exists. 
        /// <param name="name">The manual add interface display string for this element.</param>
        /// <param name="parameters">Parameters that will be decoded to elements and pass to ConstructElement().</param>
        /// <param name="model">The data model.</param>
        /// <returns>A valid ModelElement.</returns>
        /// </summary>
        public ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model)
        {
            ModelElement element = null;
            Dictionary<string, string> pdictionary = ApiDataRepresentation.ArgMapToPropertyDictionary(parameters);
            string id = pdictionary["PersistentId"];

            if (name.StartsWith(RemoteGpibInterfaceDisplayString, StringComparison.InvariantCultureIgnoreCase))
            {
                InterfaceDataRecord crep = new InterfaceDataRecord(id);
                crep.Properties = pdictionary;
                element = ReconstituteInterface(crep);
                string tcpipIf = crep.GetString("TcpipInterfaceId");
                string tcpipElementName = ((tcpipIf == null)||(tcpipIf == "")) ? "TCPIP0" : crep.GetString("TcpipInterfaceId");
                var tcpip = (ModelInterfaceTcpip)model.FindElementByVisaName(tcpipElementName);
                string siclLanName;
                if (tcpip != null)
                {
                    siclLanName = tcpip.SiclInterfaceId;
                    _lanProtocol = tcpip.LanProtocol;
                }
                else
                {
                    siclLanName = "lan";
                    _lanProtocol = "Automatic";
                }
                ModelInterfaceGpibRemote newGpibIntf = element as ModelInterfaceGpibRemote;
                if (newGpibIntf != null)
                {
                    newGpibIntf.LocalLANName = siclLanName;
                    newGpibIntf.LANName = string.Format("{0}[{1}]:{2}", newGpibIntf.LocalLANName, newGpibIntf.Hostname, newGpibIntf.RemoteSiclIntf);
                    newGpibIntf.DeviceStaticallyDefined = true;
                    newGpibIntf.DeviceAutoIdentify = true;
                }
            }
            if (null != element)
            {
                if (null == element.Parent && element.ParentId.Length > 0) // e.g. has a parent parameter
                {
                    element.Parent = model.FindElementById(element.ParentId);
                }
            }
            return element;
        }

        /// <summary>
        /// List Editable device names.
        /// </summary>
        /// <param name="model">Data store</param>
        /// <return>List of editable device names</return>
        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            List<string> editableNames = new List<string>();

            var gpibInterfaces = model.GetInterfaces().Where(e => e is ModelInterfaceGpibRemote).Select(e => String.Format("{0} {1}", RemoteGpibInterfaceDisplayString, e.VisaName)).ToList();

            editableNames.AddRange(gpibInterfaces);

            return editableNames;
        }


        /// <summary>
        /// Construct an argmap of the currently editable fields for 
        /// a device or interface identified by the given string.
        /// </summary>
        /// <param name="editName">The name of the interface; should be e.g. interface type + instrument address</param>
        /// <param name="model">The data model.</param>
        /// <returns>A map with the current settings for all editable fields.</returns>
        public ArgMap GetEditableParameters(string editName, AceModelRestricted model)
        {
            ArgMap editableParams = new ArgMap();
            string deviceName = string.Empty;
            if (editName.StartsWith(RemoteGpibInterfaceDisplayString, StringComparison.InvariantCultureIgnoreCase))
            {
                deviceName = editName.Replace(RemoteGpibInterfaceDisplayString, string.Empty).Trim();
                ModelElement intRemoteElement = model.FindElementByVisaName(deviceName);
                if (null == intRemoteElement)
                {
                    return editableParams;
                }

                editableParams = ApiRepresentationGpibRemote.MakeInterfaceParameters(this, (ModelInterfaceGpibRemote)intRemoteElement);
            }
            else
            {
                if (_log != null)
                {
                    _log.Error(string.Format("Don't know how to edit '{0}'", editName), LogUtils.MethodName(this, 1));
                }
            }
            return editableParams;

        }

        /// <summary>
        /// Deletes the specified item from the model.
        /// </summary>
        /// <param name="name">
        /// Name of thing to remove. Can be e.g LAN A (remote)[hostname]:hpib7
        /// or e.g. met.hpNNNNN
        /// </param>
        /// <param name="model">Data store.</param>
        /// <returns>List of ModelElements to remove.</returns>
        public List<ModelElement> DeleteDevice(string name, AceModelRestricted model)
        {
            return DefaultDeleteAction.DefaultDeleteDevice(name, model);
        }
        #endregion

        #region IFindAvailableRemoteDevices implementation

        /// <summary>
        /// Obtain a list of descriptions of available remote devices according to the specified
        /// scope of the search.
        /// </summary>
        /// <param name="scope">Defines the range of locations to perform a search for a device.</param>
        /// <param name="localSiclLanName">LocalSicl Lan Name.</param>
        /// <returns>Remote infos list.</returns>
        public List<RemoteInfo> FindDevices(FindScope scope, string localSiclLanName)
        {
            List<RemoteInfo> returnval;
            IFindRemoteInterfaces finder = _container.Resolve<IFindRemoteInterfaces>();
            returnval = finder.DiscoverServers(VisaInterfaceType.Gpib, localSiclLanName, progressCallback);

            return returnval;
        }

        /// <summary>
        /// Set the method to call when progress messages are generated while finding remote GPIB devices.
        /// </summary>
        /// <param name="callback">The method to call when progress messages are generated.</param>
        public void PublishProgressMessageTarget(Action<RemoteInfo> callback)
        {
            progressCallback = callback;
        }

        /// <summary>
        /// Cancel any current Find Remote GPIB devices operations.  Will be called from a separate thread.
        /// </summary>
        public void CancelFind()
        {
            IFindRemoteInterfaces finder = _container.Resolve<IFindRemoteInterfaces>();
            finder.CancelFind();
        }
        #endregion
        #region Private Helpers
        /// <summary>
        /// For a given local interface, determine which GPIB addresses are in use on the LAN.
        /// </summary>
        /// <param name="thisInterface">The GPIB interface for which remote dvices will be found.</param>
        /// <param name="model">The model to search for configured remote GPIB devices.</param>
        /// <returns></returns>
        private List<Tuple<int, int>> GetUsedGpibAddresses(ModelElement thisInterface, AceModelRestricted model)
        {
            var usedAddresses = new List<Tuple<int, int>>();

            if (thisInterface == null)
            {
                return usedAddresses;
            }

            return usedAddresses;
        }
        #region Agilent 488 related functions and methods
        /// <summary>
        /// Extract the Agilent 488 specific interface properties from the NV pairs.
        /// </summary>
        /// <param name="raw">The NV Configd pairs.</param>
        /// <param name="intfc">The model element that is being built.</param>
        private static void ExtractAgilent488InterfacePropertiesFromNVPairs(InterfaceDataRecord raw, ModelInterfaceGpibRemote intfc)
        {
            // Extract the Agilent488AUTOPOLL property.
            intfc.Agilent488AUTOPOLL = raw.GetBool("Agilent488AUTOPOLL");

            // Extract the Agilent488EOSChar property.
            intfc.Agilent488EOSChar = raw.GetInt("Agilent488EOSChar");

            // Extract the Agilent488EOSrd property.
            intfc.Agilent488EOSrd = raw.GetBool("Agilent488EOSrd");

            // Extract the Agilent488EOSwrt property.
            intfc.Agilent488EOSwrt = raw.GetBool("Agilent488EOSwrt");

            // Extract the Agilent488EOT property.
            intfc.Agilent488EOT = raw.GetBool("Agilent488EOT");

            // Process the value lookup value for the Agilent488ParallelPollMilliseconds.
            int parallelPollTimeIndex = raw.GetLeadingInt("Agilent488PPollTime", -1);
            if (parallelPollTimeIndex < 0 || parallelPollTimeIndex >= AgentKeys.Agilent488PPollTimeRange.GetLength(0))
            {
                parallelPollTimeIndex = (int)ParallelPollTimeKeys.PPollTimeDefaultIdx;
            }
            intfc.Agilent488PPollTime = AgentKeys.Agilent488PPollTimeRange[parallelPollTimeIndex];

            // Extract the Agilent488SRE property.
            intfc.Agilent488SRE = raw.GetBool("Agilent488SRE");

            // Process the value lookup value for the Agilent488TimeoutMilliseconds.
            int timeoutIndex = raw.GetLeadingInt("Agilent488TMO", -1);
            if (timeoutIndex < 0 || timeoutIndex >= AgentKeys.Agilent488TMORange.GetLength(0))
            {
                timeoutIndex = (int)TimeoutKeys.TIMEOUT_12_SECONDS;
            }
            intfc.Agilent488TMO = AgentKeys.Agilent488TMORange[timeoutIndex];

            // Process the value lookup for the Agilent488TimingNanoseconds.
            int timingNanosecondsIndex = (int)TimingNanosecondsKeys.TIMING_NANOSECONDS_350;
            var timingNanosecondsLeadingInt = raw.GetLeadingInt("Agilent488Timing", -1);
            if (timingNanosecondsLeadingInt > 0)
            {
                var length = AgentKeys.Agilent488TimingRange.GetLength(0);
                timingNanosecondsIndex = length;
                while (timingNanosecondsIndex > 0)
                {
                    timingNanosecondsIndex--;
                    int timingValue = ConfigDataRecord.ParseLeadingInt(AgentKeys.Agilent488TimingRange[timingNanosecondsIndex], 0);
                    if (timingValue >= timingNanosecondsLeadingInt)
                    {
                        break;
                    }
                }
            }

            intfc.Agilent488Timing = AgentKeys.Agilent488TimingRange[timingNanosecondsIndex];
        }

        /// <summary>
        /// Add the Agilent 488 interface related key-value pairs to the Configd object.
        /// </summary>
        /// <param name="raw">The NV Configd pairs.</param>
        /// <param name="specificIntfc">The model element that is being built.</param>
        private static void AddAgilent488InterfacePropertiesAsNVPairs(InterfaceDataRecord raw, ModelInterfaceGpibRemote specificIntfc)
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

        #endregion
        #endregion

    }
}
