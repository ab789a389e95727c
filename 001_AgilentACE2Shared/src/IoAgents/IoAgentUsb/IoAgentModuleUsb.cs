/*
 * Acts as the USB I/O agent. It registers itself and its helper services in the Unity container,
 * rebuilds and saves USB interfaces and devices as data records, and compares what the hardware
 * layer reports against the model. Discovery, auto-configuration and verification each resolve the
 * IConfigDll registered under the agent id, and each brackets its queries with InitializeDll and
 * UninitializeDll. Discovery returns flagged copies of elements (Failed, New, Verified) instead of
 * the model's own objects. For a present USB device, verification either reuses data from an
 * already identified device or queries the device over VISA, optionally on a timed worker thread.
 * Initialize must run first, since it fills _log and the container registrations the other methods
 * resolve.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentUsb
{
    public class IoAgentModuleUsb : IoAgentBase, IBasicAgent, IModule, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent
    {
        private IUnityContainer _container;
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceUsb).Name;
        /// <summary>
        /// Type name that a device record's RecordType field must equal for this agent to rebuild
        /// it.
        /// </summary>
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceUsb).Name;
        /// <summary>
        /// Logger filled in Initialize only when one is registered; every use checks it for null.
        /// </summary>
        private IAceLog _log;

        /// <summary> Constructor </summary>
        /// <param name="container">IUnityContainer</param>
        public IoAgentModuleUsb(IUnityContainer container)
        {
            _container = container;

            // Verification defaults to the timed path, where each identify attempt runs on a
            // worker thread and the caller stops waiting after 10 seconds.
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary> Returns the id of this agent.</summary>
        /// <returns>string</returns>
        public static string GetAgentId()
        {
            return "IoAgentUsb";
        }

        public static string GetTulipDriverName()
        {
            return "agUsb488";
        }

        /// <summary> Indicates whether synchronous mode is enabled </summary>
        public bool SynchronousIoMode { get; set; }

        /// <summary> Timeout value for asynchronous I/O operations </summary>
        public int AsynchronousIoTimeoutMilliseconds { get; set; }

        /// <summary> Id of this agent </summary>
        public string AgentId
        {
            get { return GetAgentId(); }
        }

        /// <summary> Implements IModule.Initialize </summary>
        public void Initialize()
        {
            // Without a container nothing is registered and _log stays null.
            if (_container == null)
            {
                return;
            }

            if (_container.IsRegistered<IAceLog>())
            {
                _log = _container.Resolve<IAceLog>();
            }

            // Defaults are registered only where no registration exists, so an earlier
            // registration by the host wins; the transient lifetime gives a new instance on every
            // Resolve.
            if (!_container.IsRegistered<IIoRegistry>())
            {
                _container.RegisterType<IIoRegistry, Connectivity.CommonOsAbstractions.IoRegistry>(new TransientLifetimeManager());
            }

            if (!_container.IsRegistered<INonconfigDataManager>())
            {
                _container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>(new TransientLifetimeManager());
            }
            
            if (!_container.IsRegistered<IIORemoteClientFactory>())
            {
                _container.RegisterType<IIORemoteClientFactory, IORemoteClientFactory>(new TransientLifetimeManager());
            }

            // The hardware layer is a named registration keyed by the agent id, the name every
            // later Resolve of IConfigDll uses (AgentName returns the same id).
            if (!_container.IsRegistered<IConfigDll>(AgentId))
            {
                _container.RegisterType<IConfigDll, HwConfigUsb>(AgentId);
            }

            // The same instance is registered under the agent id for all four roles, so a caller
            // resolving any of them by that name reaches this object.
            _container.RegisterInstance<IBasicAgent>(AgentId, this);
            _container.RegisterInstance<IDiscoveryStrategy>(AgentId, this);
            _container.RegisterInstance<IInterfaceAgent>(AgentId, this);
            _container.RegisterInstance<IVerifyStrategy>(AgentId, this);


            if (!_container.IsRegistered<IDiscoveryBackgroundProcess>(AgentId))
            {
                // The background watcher is built only when a request service is registered;
                // IAppConfig and IWatcher must then resolve too, and the watcher is created for
                // the configured USB registry path.
                if (_container.IsRegistered<IRequestService>())
                {
                    // Create background process and register with container.
                    IAppConfig config = _container.Resolve<IAppConfig>();
                    IWatcher watcher = _container.Resolve<IWatcher>(new ParameterOverride("name", config.UsbRegistryPath));

                    IConfigDll hw = _container.Resolve<IConfigDll>(AgentId);
                    IRequestService requestService = _container.Resolve<IRequestService>();

                    // The logger passed here may still be null if no IAceLog was registered.
                    var bgProcess = new EventWatcherUsb(requestService, watcher, hw, _log);

                    // Registered under AgentName, which equals AgentId, so the check above finds
                    // it on a repeated Initialize.
                    _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentName, bgProcess);
                }
            }

        }

        /// <summary> Implements IBasicAgent.DoDiscovery </summary>
        public List<ModelElement> DoDiscovery(ModelElement discoveryRoot, AceModelRestricted model)
        {
            var discoveredModelElements = new List<ModelElement>();
            // A root that is not a USB interface, including a null root, widens discovery to every
            // interface in the model.
            ModelInterfaceUsb discoveryRootIntfc = discoveryRoot as ModelInterfaceUsb;

            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);

            if (hw != null)
            {
                // The hardware layer stays initialized only for the queries between this call and
                // UninitializeDll.
                hw.InitializeDll();

                var allInterfaces = model.GetInterfaces();

                if (discoveryRootIntfc == null)
                {   // Let's check all instrument interfaces present in the model
                    // Interfaces of other types are passed in too; InterfaceDoDiscovery ignores
                    // them.
                    foreach (var intfc in allInterfaces)
                    {
                        InterfaceDoDiscovery(hw, intfc, model, discoveredModelElements);
                    }
                }
                else
                {   // Let's check just the interface specified
                    InterfaceDoDiscovery(hw, discoveryRootIntfc, model, discoveredModelElements);
                }

                hw.UninitializeDll();
            }

            // Empty when no IConfigDll can be resolved.
            return discoveredModelElements;
        }

        /// <summary>
        /// Adds results for one model interface and ignores anything that is not a USB interface. A
        /// present interface adds an unflagged copy, followed by the device changes under it. An
        /// absent one adds a failed copy plus a failed copy of each of its devices, so the whole
        /// subtree shows as unreachable.
        /// </summary>
        void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, AceModelRestricted model, List<ModelElement> list)
        {
            var usbInterfaceInModel = modelInterface as ModelInterfaceUsb;

            if (usbInterfaceInModel != null)
            {
                // discovered usb interface
                ModelInterfaceUsb discoveredInterface = usbInterfaceInModel.MakeCopy() as ModelInterfaceUsb;

                if (InterfaceIsPresent(hw, discoveredInterface))
                {
                    list.Add(discoveredInterface);

                    // Devices are gathered under the model's own interface object rather than the
                    // copy, and new or missing devices are parented to that object.
                    FindAndUpdateDevices(hw, list, usbInterfaceInModel, model);
                }
                else
                {   // Interface is not present.
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: {1} interface is not present.", LogUtils.MethodName(this, 1), modelInterface));
                    }
                    discoveredInterface.Failed = true;
                    list.Add(discoveredInterface);

                    // Get the usb device instruments and add failure copies to the list
                    ModelElement[] allDevices = model.GetDevices();
                    foreach (ModelElement device in allDevices)
                    {
                        if (device.ElementIsMyParent(discoveredInterface))
                        {
                            ModelDeviceUsb failedDevice = device.MakeCopy() as ModelDeviceUsb;
                            failedDevice.Failed = true;
                            list.Add(failedDevice);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares the model's USB devices under the interface with the devices the hardware layer
        /// reports, matched by ModelElementIsEquivalentComparer. For a ModelDeviceUsb, equivalence
        /// means the same agent name, vendor id, model id, USB interface number and serial number.
        /// Devices found on both sides add nothing to the list.
        /// </summary>
        void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, AceModelRestricted model)
        {
            // Get usb devices in the model
            var usbDevicesInModel = model.GetChildren(interfaceElement)
                                    .Where(e => e is ModelDeviceUsb)
                                    .Select(e => e.MakeCopy() as ModelDeviceUsb)
                                    .ToList();

            // discover usb devices
            List<ModelDevice> devicesPresent = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));

            if (_log != null)
            {
                _log.Message(string.Format("{0}: device count={1}", LogUtils.MethodName(this, 1), devicesPresent.Count));
            }

            // Find missing instruments
            var elementComparer = new ModelElementIsEquivalentComparer();

            // Model devices with no hardware match become verified failures. For example, model
            // devices A and B with hardware reporting B and C give A as failed and C as new, and B
            // adds nothing.
            IEnumerable<ModelElement> missingInstruments = usbDevicesInModel.Where(d => !devicesPresent.Contains(d, elementComparer))
                           .Select(d => d.MakeCopy());

            foreach (var missingInst in missingInstruments)
            {
                missingInst.Failed = true;
                missingInst.Verified = true;
                missingInst.ParentId = interfaceElement.PersistentId;
                missingInst.Parent = interfaceElement;
                list.Add(missingInst);
            }
            // And Find new instruments
            IEnumerable<ModelDevice> newInstruments = devicesPresent.Where(a => !usbDevicesInModel.Contains(a, elementComparer));

            foreach (var newInstrument in newInstruments)
            {
                newInstrument.Failed = false;
                newInstrument.New = true;
                newInstrument.Verified = true;
                newInstrument.ParentId = interfaceElement.PersistentId;
                newInstrument.Parent = interfaceElement;

                ModelDeviceUsb usbDevice = newInstrument as ModelDeviceUsb;

                if (usbDevice != null)
                {
                    // Clearing the cached SICL address makes the next SiclAddress read rebuild it
                    // from the parent interface just assigned.
                    usbDevice.ClearDeviceSiclAddress();
                }
                list.Add(newInstrument);
            }
        }

        /// <summary>
        /// The interface counts as present when any interface the hardware layer reports has the
        /// same AgentName as the model interface.
        /// </summary>
        bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            bool isPresent = false;

            ModelInterface[] intfc = hw.GetAvailableInterfaces();

            foreach (var thisInterface in intfc)
            {
                if (modelInterface.AgentName == thisInterface.AgentName)
                {
                    isPresent = true;
                    break;
                }
            }
            return isPresent;
        }

        /// <summary>Unique name for derived agents</summary>
        public string AgentName
        {
            get { return GetAgentId(); }
        }

        public string VisaIntfTypeString
        {
            // This string is written into every interface record as VisaIntfType.
            get { return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.USB); }
        }

        /// <summary>
        /// Indicates whether a device controlled by this interface should be exported by default
        /// </summary>
        public bool EnableExportDefault
        {
            get { return false; }
        }

        public int AutoConfigurePriority
        {
            get { return 800; }
        }
        #region IBasicAgent


        /// <summary>
        /// An interface record is claimed only when its AgentName is this agent id and its
        /// Interface field holds the driver name from GetTulipDriverName, the same name
        /// ModelInterfaceUsb stores as TulipDriverName.
        /// </summary>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            string recordType = raw.GetString("Interface");
            string agentName = raw.GetString("AgentName");

            bool agentExists = false;

            if (agentName == AgentId && recordType == GetTulipDriverName())
            {
                agentExists = true;
            }

            return agentExists;
        }

        /// <summary>
        /// A device record is claimed only when its AgentName is this agent id and its RecordType
        /// is the ModelDeviceUsb type name.
        /// </summary>
        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            string recordType = raw.GetString("RecordType");
            string agentName = raw.GetString("AgentName");
            bool agentExists = false;

            if (agentName == AgentId && recordType == _handledDeviceTypeName)
            {
                agentExists = true;
            }

            return agentExists;
        }

        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null)
                return null;

            if (!CanReconstituteThis(raw))
                return null;

            ModelInterfaceUsb model = new ModelInterfaceUsb();

            ExtractCommonInterfacePropertiesFromNVPairs(raw, model);
            // A freshly rebuilt interface matches its stored record, so it starts clean.
            model.Dirty = false;
            return model;
        }

        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstituteThis(raw))
                return null;

            ModelDeviceUsb model = new ModelDeviceUsb();
            
            // The USB identity fields are read back under the same keys CreateDeviceRepresentation
            // writes.
            ExtractCommonDevicePropertiesFromNVPairs(raw, model);
            model.VendorId = raw.GetString("VendorId");
            model.ModelId = raw.GetString("ModelId");
            model.UsbInterfaceNumber = raw.GetString("UsbInterfaceNumber");

            return model;
        }

        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
                return null;

            // Interface records are keyed by the interface's own PersistentId.
            InterfaceDataRecord data = new InterfaceDataRecord(intfc.PersistentId);

            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, data);
                data.AddProperty("AgentName", AgentId);
                data.AddProperty("VisaIntfType", VisaIntfTypeString);
            }

            return data;
        }

        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
                return null;

            // Device records are created with the parent's id; a device that is not a
            // ModelDeviceUsb gets a record with no properties added.
            DeviceDataRecord data = new DeviceDataRecord(device.ParentId);

            if (device is ModelDeviceUsb)
            {
                AddCommonDevicePropertiesAsNVPairs(device, data);
                data.AddProperty("AgentName", AgentId);

                ModelDeviceUsb usbDevice = device as ModelDeviceUsb;
                if (usbDevice != null)
                {
                    data.AddProperty("VendorId", usbDevice.VendorId);
                    data.AddProperty("ModelId", usbDevice.ModelId);
                    data.AddProperty("UsbInterfaceNumber", usbDevice.UsbInterfaceNumber);
                }
            }
            return data;
        }
        #endregion IBasicAgent

        #region IInterfaceAgent

        /// <summary>
        /// Implement IInterfaceAgent.AutoConfig(). 
        /// Finds unconfigured USB interfaces in the model and configures them so they are ready to interface with instruments.
        /// </summary>
        /// <param name="model">The model object containing the configuration of this App.</param>
        /// <returns>The list of configured interfaces</returns>
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            List<ModelInterface> intfcs = new List<ModelInterface>();

            // Every interface returned here gets the same fixed logical unit and the ids USB0 and
            // usb0, and is marked Dirty.
            ModelInterface[] unconfiguredUsbIntfcs = GetUnconfiguredInterfaces(model);

            foreach (ModelInterface intfc in unconfiguredUsbIntfcs)
            {
                intfc.Dirty = true;
                intfc.LogicalUnit = "20";
                intfc.VisaInterfaceId = "USB0";
                intfc.SiclInterfaceId = "usb0";
                intfcs.Add(intfc);
            }

            return intfcs.ToArray();
        }

        /// <summary>
        /// Returns the interfaces the hardware layer reports whose AgentName no interface in the
        /// model shares. The array is empty when either the hardware layer or the model is null.
        /// </summary>
        ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model) 
        {
            var newInterfaces = new List<ModelInterface>();

            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);

            if (hw != null && model != null)
            {
                hw.InitializeDll();
                // Note that this hw only finds unconfigured interfaces of its own type (USB)

                ModelElement[] existingIntfcs = model.GetInterfaces();

                ModelInterface[] availableIntfcs = hw.GetAvailableInterfaces();

                foreach (var hwIntfc in availableIntfcs)
                {
                    // Set once a model interface with the same AgentName is found; only hardware
                    // interfaces that leave it unset are collected.
                    bool intfcIsUnknownToModel = false;

                    foreach (var modelIntfc in existingIntfcs)
                    {
                        var modelInterface = modelIntfc as ModelInterface;
                        if (modelInterface != null && modelInterface.AgentName == hwIntfc.AgentName)
                        {
                            intfcIsUnknownToModel = true;
                            break;
                        }
                    }

                    if (!intfcIsUnknownToModel)
                    {
                        newInterfaces.Add(hwIntfc);
                    }
                }
                hw.UninitializeDll();
            }

            return newInterfaces.ToArray();
        }

        #endregion IInterfaceAgent

        #region IVerifyStrategy

        /// <summary>
        /// Verifies a copy of the element and leaves the element itself unchanged. The copy starts
        /// verified and failed, so it stays failed unless IConfigDll.VerifyElement clears the flag.
        /// Without a hardware layer it is returned failed.
        /// </summary>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            var returned = element.MakeCopy();
            returned.Verified = true;
            returned.Failed = true;
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);

            if (hw != null)
            {
                hw.InitializeDll();
                hw.VerifyElement(returned);
                hw.UninitializeDll();
            }

            // The further checks run only on a non-interface element that the hardware layer
            // passed; a passed USB interface is returned as is.
            if (!returned.Failed && !(returned is ModelInterfaceUsb))
            {
                if (returned is ModelDeviceUsb)
                {
                    ModelDeviceUsb device = returned as ModelDeviceUsb;
                    ModelInterfaceUsb parentInterface = null;

                    // The parent is looked up in the model using the original element.
                    ModelElement parentElement = model.GetParent(element);

                    if (parentElement != null)
                    {
                        parentInterface = parentElement as ModelInterfaceUsb;
                    }

                    if (parentInterface != null)
                    {
                        // Get the interface name.
                        // If this corresponds with a device we know about that's already been identified,
                        // use the data for that device...
                        
                        bool getAttributes = true;

                        // A device already in the model under the same VISA name with a non-empty
                        // FirmwareRevision counts as identified. GetUsbDeviceAttributes sets a
                        // placeholder revision whenever it finds a manufacturer, so a device
                        // identified once is not queried again.
                        ModelDevice knownDevice = model.FindElementByVisaName(device.VisaName) as ModelDevice;

                        if (knownDevice != null && !string.IsNullOrEmpty(knownDevice.FirmwareRevision))
                        {
                            getAttributes = false;

                            device.Failed = false;
                            device.Warning = false;
                            device.FailedReason = string.Empty;
                            device.WarningReason = string.Empty;
                            
                            // Identity is copied from the known device only when the copy lacks a
                            // manufacturer or a model number, and then all four fields are copied
                            // together.
                            if (string.IsNullOrEmpty(device.Manufacturer) || string.IsNullOrEmpty(device.ModelNumber))
                            {
                                device.Manufacturer = knownDevice.Manufacturer;
                                device.ModelNumber = knownDevice.ModelNumber;
                                device.SerialNumber = knownDevice.SerialNumber;
                                device.FirmwareRevision = knownDevice.FirmwareRevision;
                            }
                        }

                        if (getAttributes)
                        {
                            DeviceIdentifyingData deviceData = null;

                            // The loop allows two attempts (tries 1 and 2); tries reaches 3 only
                            // when both fail, which the check after the loop relies on.
                            int tries = 1;
                            for (; tries < 3; tries++)
                            {
                                deviceData = new DeviceIdentifyingData();

                                if (SynchronousIoMode)
                                {
                                    GetUsbDeviceAttributes(device.VisaName, deviceData);
                                }
                                else
                                {
                                    GetUsbDeviceAttributesTimed(device.VisaName, deviceData, AsynchronousIoTimeoutMilliseconds);
                                }

                                // A warning, such as the timeout recorded by
                                // GetUsbDeviceAttributesTimed, counts as a failure here and
                                // triggers the retry.
                                device.Failed = (!string.IsNullOrEmpty(deviceData.FailedReason) || !string.IsNullOrEmpty(deviceData.WarningReason));

                                if (!device.Failed)
                                {
                                    break;    // success 
                                }
                                
                                if (_log != null)
                                {
                                    _log.Message(string.Format("Get Attributes try {0} for {1}", (tries + 1), device.ToString()), LogUtils.MethodName(this, 1));
                                }
                            }

                            // After two failed attempts, a failure whose reason mentions
                            // VI_ERROR_IO is cleared and the device is treated as present; any
                            // other failure stands.
                            if (tries > 2 && deviceData.FailedReason.Contains("VI_ERROR_IO"))
                            {
                                // Ignore this error.
                                deviceData.FailedReason = string.Empty;
                                device.Failed = false;
                            }

                            // Only non-empty identity values overwrite what the device copy
                            // already holds.
                            if (deviceData.Manufacturer.Length > 0)
                            {
                                device.Manufacturer = deviceData.Manufacturer;
                            }
                            if (deviceData.ModelNumber.Length > 0)
                            {
                                device.ModelNumber = deviceData.ModelNumber;
                            }
                            if (deviceData.FirmwareRevision.Length > 0)
                            {
                                device.FirmwareRevision = deviceData.FirmwareRevision;
                            }

                            // FailedReason always comes from this query's result, which replaces
                            // any earlier reason.
                            device.FailedReason = deviceData.FailedReason;
                            if (device.FailedReason.Length == 0 && deviceData.WarningReason.Length > 0)
                            {   // Even if there's no failure of getting attributes, at least show the failed reason as a warning
                                device.FailedReason = deviceData.WarningReason;
                            }
                            // There is no warning if the device is present.
                            device.WarningReason = string.Empty;
                        }
                    }
                    else
                    {
                        // A USB device whose model parent is missing or is not a USB interface
                        // fails here, whatever the hardware layer reported.
                        device.Failed = true;
                        device.FailedReason = "No parent USB interface for this device was found.";
                    }
                }
                else
                {
                    // Elements of other types keep the Failed flag the hardware layer left and
                    // only gain this reason.
                    returned.FailedReason = "This is not a ModelInterfaceUsb or ModelDeviceUsb element.";
                    if (_log != null)
                    {
                        _log.Error("Element is not a ModelInterfaceUsb or ModelDeviceUsb", "IoAgentModuleUsb.DoVerify");
                    }
                }
            }

            if (_log != null)
            {
                _log.Message(string.Format("{0}: {1} Verified = {2}, Failed = {3}", LogUtils.MethodName(this, 1), 
                    returned, returned.Verified, returned.Failed));
            }

            return returned;
        }

        /// <summary>
        /// Executes GetUsbDeviceAttributes() from a thread that we time out if it times out.
        /// </summary>
        /// <param name="visaAddress"></param>
        /// <param name="deviceData"></param>
        /// <param name="timeoutMs"></param>
        void GetUsbDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            // The query runs on its own thread so the caller can stop waiting after timeoutMs; the
            // worker and the caller share deviceData.
            System.Threading.Thread verifyThread = new System.Threading.Thread(delegate()
            {
                try
                {
                    GetUsbDeviceAttributes(visaAddress, deviceData);
                }
                catch (System.Threading.ThreadInterruptedException)
                {
                    deviceData.FailedReason = "Thread interrupted while getting device attributes";
                    if (_log != null)
                    {
                        _log.Error(string.Format("ThreadInterruptException while processing {0}", visaAddress), "IoAgentModuleUsb.GetUsbDeviceAttributesTimed");
                    }
                }
            });

            // We want to time the execution until we're sure the identify attempt fails.
            Stopwatch sw = new Stopwatch();
            sw.Restart();

            // The worker is not stopped when the wait times out, and as a background thread it
            // does not keep the process alive.
            verifyThread.IsBackground = true;
            verifyThread.Start();

            // Join returns false when the worker has not finished within timeoutMs. The timeout is
            // recorded as a warning, which DoVerify treats as a failure.
            if (!verifyThread.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout waiting for GetUsbDeviceAttributes";

                if (_log != null)
                {
                    _log.Error(string.Format("Timeout while getting device attributes of {0}", visaAddress), LogUtils.MethodName(this, 1));
                }
            }
            sw.Stop();

            // The elapsed time is logged together with either the IDN string or the failure
            // reason.
            if (deviceData.FailedReason == string.Empty)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} IDN = {3}", LogUtils.MethodName(this, 1),
                        sw.ElapsedMilliseconds, visaAddress, deviceData.IdnString));
                }
            }
            else
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} failed - {3}", LogUtils.MethodName(this, 1),
                        sw.ElapsedMilliseconds, visaAddress, deviceData.FailedReason));
                }
            }

            if (deviceData.WarningReason != string.Empty && _log != null)
            {
                _log.Message(string.Format("{0}: {1,5} milliseconds: {2} warning - {3}", LogUtils.MethodName(this, 1),
                    sw.ElapsedMilliseconds, visaAddress, deviceData.WarningReason));
            }
        }

        /// <summary>
        /// Gets the serial number using ViGetAttribute() and the manufacturer and model name using the
        /// *IDN? command.
        /// </summary>
        /// <param name="visaAddress"></param>
        /// <param name="deviceData"></param>
        void GetUsbDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            // The nested try/finally blocks release resources in reverse order of acquisition: the
            // instrument session, then the resource manager session, then the remote client. Any
            // exception ends in the outer catch, which records it as the failure reason.
            try
            {
                IIORemoteClientFactory factory = _container.Resolve<IIORemoteClientFactory>();

                IIORemoteClient visaIo = factory.GetRemoteAgilentVisaClient();

                try
                {
                if (visaIo != null)
                {
                    visaIo.SetUseAgilentVisa(true);


                    int status = VisaBase.VI_ERROR_IO;

                    int session;
                    // VISA status codes below zero are errors; zero and positive codes mean
                    // success or a completion warning.
                    status = visaIo.ViOpenDefaultRM(out session);

                    try
                    {
                    if (status >= 0)
                    {
                        int visaSession;

                        status = visaIo.ViOpen(session, visaAddress, VisaBase.VI_NULL, VisaBase.VI_NULL, out visaSession);

                        if (status >= 0)
                        {
                            try
                            {
                            // Each instrument read and write is limited to 5000 ms, so a silent
                            // device returns an error instead of blocking.
                            visaIo.ViSetAttribute(visaSession, VisaBase.VI_ATTR_TMO_VALUE, 5000);

                            // Identity comes first from the *IDN? reply; the VISA attribute reads
                            // below only fill in a manufacturer or model number that parsing left
                            // empty.
                            deviceData.ReadAndParseIdnStringData(visaIo, visaSession, visaAddress, false);

                            // The same buffer is reused for both attribute reads.
                            StringBuilder attributeString = new StringBuilder(256);

                            if (string.IsNullOrEmpty(deviceData.Manufacturer))
                            {
                                status = visaIo.ViGetAttribute(visaSession, VisaBase.VI_ATTR_MANF_NAME, ref attributeString);
                                if (status >= 0)
                                {
                                    deviceData.Manufacturer = attributeString.ToString();
                                }
                                else
                                {
                                    // A failed attribute read is only a warning; if both reads
                                    // fail, the second message replaces the first.
                                    deviceData.WarningReason = "viGetAttribute(VI_ATTR_MANF_NAME) failed with status " + VisaBase.StatusToString(status);
                                }
                            }

                            if (string.IsNullOrEmpty(deviceData.ModelNumber))
                            {
                                status = visaIo.ViGetAttribute(visaSession, VisaBase.VI_ATTR_MODEL_NAME, ref attributeString);
                                if (status >= 0)
                                {
                                    deviceData.ModelNumber = attributeString.ToString();
                                }
                                else
                                {
                                    deviceData.WarningReason = "viGetAttribute(VI_ATTR_MODEL_NAME) failed with status " + VisaBase.StatusToString(status);
                                }
                            }
                            }
                            finally
                            {
                                visaIo.ViClose(visaSession);
                            }

                            // A device with a manufacturer but no firmware revision gets a
                            // placeholder revision, which DoVerify's known-device check later
                            // treats as already identified.
                            if (!string.IsNullOrEmpty(deviceData.Manufacturer) && string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                deviceData.FirmwareRevision = "<unknown>";
                            }
                        }
                        else
                        {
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
                        visaIo.ViClose(session);
                    }
                }
                }
                finally
                {
                    factory.UngetRemoteClient(visaIo);
                }
                
            }
            catch (System.Exception ex)
            {
                // The exception's full text becomes the failure reason instead of being passed to
                // the caller.
                deviceData.FailedReason = "GetUsbDeviceAttributes() threw an exception: " + ex.ToString();
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: exception was thrown - {1}", LogUtils.MethodName(this, 1), ex.ToString()));
                }
            }
        }
        #endregion IVerifyStrategy


    }
}
