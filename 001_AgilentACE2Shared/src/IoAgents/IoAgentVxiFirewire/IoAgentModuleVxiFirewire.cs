/*
 * Implements the VXI-Firewire IO agent: it registers itself in a Unity container, finds and checks
 * VXI-Firewire interfaces and their devices, and converts them to and from name/value data
 * records. Initialize registers one shared IConfigDll under the agent id when none is registered,
 * and each hardware operation later resolves that same instance by AgentName, which returns the
 * same string. Discovery, auto-configuration and verification each bracket their hardware queries
 * with InitializeDll and UninitializeDll. Work is always done on copies of model elements, or on
 * new objects the hardware reports, and these are returned to the caller rather than changed in
 * place. A set of display names of the form "VXI-Firewire interface <VisaName>" links the
 * editable-device list to the methods that parse those names back into model interfaces.
 */
namespace Agilent.ACE2.Shared.IoAgents.IoAgentVxiFirewire
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    using Agilent.ACE2.CommonUtilities;
    using Agilent.ACE2.Shared.DataStore;
    using Agilent.ACE2.Shared.Discovery;
    using Agilent.ACE2.Shared.Interface_Definitions;
    using Agilent.ACE2.Shared.SessionManager;
    using Agilent.ACE2.Shared.Utilities;
    using Connectivity.CommonOsAbstractions;
    using Microsoft.Practices.Unity;
    using Microsoft.Practices.Prism.Modularity;
    using Agilent.ACE2.Shared.RemoteAPI;
    using Agilent.Tlo.Kf.Comm;

    public partial class IoAgentModuleVxiFirewire : IoAgentBase, IBasicAgent, IModule, IDiscoveryStrategy,
                                            IVerifyStrategy, IInterfaceAgent, IManuallyAdd
    {
        /// <summary>
        /// Supplied at construction. Every hardware access resolves the IConfigDll from it by agent
        /// name, and Initialize does nothing when it is null.
        /// </summary>
        private IUnityContainer _container;
        /// <summary>
        /// Stays null until Initialize finds a registered IAceLog. Every log call checks it first,
        /// so the agent runs without logging when no logger is registered.
        /// </summary>
        private IAceLog _log = null;
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceVxiFirewire).Name;
        /// <summary>
        /// CanReconstituteThis accepts a device record only when its RecordType equals this class
        /// name.
        /// </summary>
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceVxiFirewire).Name;

        /// <summary>
        /// The agent starts in synchronous IO mode with a 10000 ms asynchronous timeout. Both are
        /// public settable properties that callers may change afterwards.
        /// </summary>
        public IoAgentModuleVxiFirewire(IUnityContainer container)
        {
            _container = container;
            SynchronousIoMode = true;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// Static, so container registrations and the AgentId and AgentName properties all use one
        /// key. Because both properties return this value, anything registered under one name is
        /// found under the other.
        /// </summary>
        public static string GetAgentId()
        {
            return "IoAgentVxiFirewire";
        }

        /// <summary>
        /// CanReconstituteThis(InterfaceDataRecord) compares this value with the record's
        /// "Interface" entry.
        /// </summary>
        public static string GetTulipDriverName()
        {
            return "ag491i";
        }

        /// <summary>
        /// CreateInterfaceRepresentation writes this string into each interface record as
        /// "VisaIntfType".
        /// </summary>
        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.VXI);
        }

        public static bool GetEnableExportDefault()
        {
            return true;
        }

        /// <summary>
        /// Exposed through AutoConfigurePriority.
        /// </summary>
        public static int GetAutoConfigPriority()
        {
            return 400;
        }

        public bool SynchronousIoMode { get; set; }

        public int AsynchronousIoTimeoutMilliseconds { get; set; }

        public string AgentId
        {
           get
           {
               return IoAgentModuleVxiFirewire.GetAgentId();
           }
        }

        /// <summary>
        /// Order matters here: the logger is resolved first so that the background process can
        /// receive it. Shared services are registered only when absent, so registrations already
        /// made by others are not replaced. The agent then registers itself under its id as each of
        /// the five roles it implements.
        /// </summary>
        public void Initialize()
        {
            if (_container == null)
                return;

            if (_container.IsRegistered<IAceLog>())
            {
                _log = _container.Resolve<IAceLog>();
            }

            if (!_container.IsRegistered<IIoRegistry>())
            {
                // A transient lifetime gives every Resolve a new IoRegistry.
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
                // A container-controlled lifetime makes this a single instance per container.
                // DoDiscovery, GetUnconfiguredInterfaces, DoVerify, GetDeviceAttributes and the
                // background process all share that one hardware object.
                _container.RegisterType<IConfigDll, HwConfigVxiFirewire>(AgentId, new ContainerControlledLifetimeManager());
            }

            // Register the instance of the concrete type as the discovery strategy for this agent
            _container.RegisterInstance<IBasicAgent>(this.AgentId, this, new ContainerControlledLifetimeManager());

            _container.RegisterInstance<IDiscoveryStrategy>(this.AgentId, this, new ContainerControlledLifetimeManager());

            // register this class as an interface agent
            _container.RegisterInstance<IInterfaceAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            // register the IVerifyStrategy
            _container.RegisterInstance<IVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());

            // register this class as a ManuallyAdd class
            _container.RegisterInstance<IManuallyAdd>(AgentId, this, new ContainerControlledLifetimeManager());

            // Runs at most once per container: the process is registered under AgentName, which
            // equals AgentId, so a second Initialize finds it already registered. No process is
            // created when IRequestService has no registration.
            if (!_container.IsRegistered<IDiscoveryBackgroundProcess>(AgentId) && _container.IsRegistered<IRequestService>())
            {
                IAppConfig appConfig = _container.Resolve<IAppConfig>();
                int discoveryIntervalMs = appConfig.TimedDiscoveryVxiFirewireMs;
                // The ParameterOverride fills the watcher's "name" constructor argument with the
                // registry path from the application config.
                IWatcher watcher = _container.Resolve<IWatcher>(new ParameterOverride("name", appConfig.VxiFirewireRegistryPath));
                IConfigDll hw = _container.Resolve<IConfigDll>(AgentId);
                IRequestService requestService = _container.Resolve<IRequestService>();
                // The process gets the same shared IConfigDll and this agent instance. Its polling
                // interval comes from TimedDiscoveryVxiFirewireMs.
                BackgroundProcessVxiFirewire backgroundProcess = new BackgroundProcessVxiFirewire(discoveryIntervalMs, requestService, watcher, hw, this, _log);
                _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentName, backgroundProcess, new ContainerControlledLifetimeManager());
            }
        }

        /// <summary>
        /// When discoveryRoot is not a VXI-Firewire interface, including when it is null, every
        /// interface in the model is examined; otherwise only that one interface is.
        /// InterfaceDoDiscovery ignores interfaces of other types. If the hardware object resolves
        /// to null, the method returns an empty list.
        /// </summary>
        public List<ModelElement> DoDiscovery(ModelElement discoveryRoot, AceModelRestricted model)
        {
            List<ModelElement> results = new List<ModelElement>();

            ModelInterfaceVxiFirewire currentInterface = discoveryRoot as ModelInterfaceVxiFirewire;

            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                // The DLL stays initialized for the whole pass, so the per-interface presence
                // checks and device queries all run inside one initialize/uninitialize pair.
                hw.InitializeDll();

                ModelElement[] interfaceArray = model.GetInterfaces();
                if (currentInterface == null)
                {
                    foreach (ModelElement intfc in interfaceArray)
                    {
                        this.InterfaceDoDiscovery(hw, intfc, model, results);
                    }
                }
                else
                {
                    this.InterfaceDoDiscovery(hw, currentInterface, model, results);
                }

                hw.UninitializeDll();
            }

            return results;
        }

        /// <summary>
        /// Adds one copy of the interface to the list. If the hardware reports the interface, its
        /// devices are reconciled. If not, the interface copy and copies of every model device that
        /// ElementIsMyChild assigns to it are all marked Failed. An element that is not a
        /// VXI-Firewire interface adds nothing.
        /// </summary>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, AceModelRestricted model, List<ModelElement> list)
        {
            string method = null;
            if (_log != null)
            {
                method = LogUtils.MethodName(this, 1);
            }

            ModelInterfaceVxiFirewire vxiFirewireInterface = modelInterface as ModelInterfaceVxiFirewire;

            if (vxiFirewireInterface != null)
            {
                // Only this copy gets flags set, so the model's own interface object is left
                // unchanged.
                ModelInterfaceVxiFirewire newVxiFirewireInterface = (ModelInterfaceVxiFirewire)vxiFirewireInterface.MakeCopy(); 

                if (this.InterfaceIsPresent(hw, newVxiFirewireInterface) == true)
                {
                    list.Add(newVxiFirewireInterface);

                    // The original interface is passed, not the copy. Model children are looked up
                    // from it, and newly found devices are parented to it.
                    this.FindAndUpdateDevices(hw, list, vxiFirewireInterface, model);
                }
                else
                {
                    if (_log != null)
                        _log.Message(string.Format("{0}: {1} interface is not present.", method, newVxiFirewireInterface.VisaName));

                    newVxiFirewireInterface.Failed = true;
                    list.Add(newVxiFirewireInterface);

                    // Devices might not be discovered for this interface since it isn't present on the computer
                    // Mark the devices as failed as a guide to the user
                    ModelElement[] deviceArray = model.GetDevices();

                    foreach (ModelElement dev in deviceArray)
                    {
                        if (newVxiFirewireInterface.ElementIsMyChild(dev))
                        {
                            ModelDeviceVxiFirewire newDev = (ModelDeviceVxiFirewire)dev.MakeCopy();
                            newDev.Failed = true;
                            list.Add(newDev);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reconciles modeled devices with hardware devices. For example, if the model holds A and
        /// B and the hardware reports B and C, the result gains B with flags cleared, A marked
        /// Failed, and C as a new device parented to the interface. Each hardware device can match
        /// only one modeled device, because it is removed once matched. A second equivalent modeled
        /// device is therefore marked Failed unless the hardware reports another equivalent device.
        /// </summary>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, AceModelRestricted model)
        {
            string method = null;
            if (_log != null)
            {
                method = LogUtils.MethodName(this, 1);
            }


            List<ModelDeviceVxiFirewire> previouslyModeledDevices = new List<ModelDeviceVxiFirewire>();

            // Only children that are VXI-Firewire devices are collected. They are copied, so the
            // model's objects are not changed.
            ModelElement[] children = model.GetChildren(interfaceElement);
            foreach (ModelElement child in children)
            {
                ModelDeviceVxiFirewire device = child as ModelDeviceVxiFirewire;
                if (device != null)
                {
                    ModelDeviceVxiFirewire cpy = (ModelDeviceVxiFirewire)device.MakeCopy();
                    previouslyModeledDevices.Add(cpy);
                }
            }

            // Copied into a mutable list so that matched entries can be removed. What remains
            // afterwards is treated as new.
            List<ModelDevice> currentDeviceList = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));

            foreach (ModelDeviceVxiFirewire prev in previouslyModeledDevices)
            {
                ModelDevice elementToRemove = null;

                foreach (ModelDevice current in currentDeviceList)
                {
                    if (current.IsEquivalent(prev))
                    {
                        // Device is still there

                        ModelDeviceVxiFirewire dev = (ModelDeviceVxiFirewire)prev.MakeCopy();

                        // The modeled copy is kept, with its stored settings rather than the
                        // hardware's values. Verified is cleared because presence alone does not
                        // count as verification here.
                        dev.Verified = false;
                        dev.Failed = false;
                        dev.Deleted = false;
                        list.Add(dev);

                        elementToRemove = current;
                        break;
                    }
                }

                if (elementToRemove == null)
                {
                    // Device is no longer present
                    ModelDeviceVxiFirewire dev = (ModelDeviceVxiFirewire)prev.MakeCopy();
                    dev.Failed = true;
                    list.Add(dev);
                }
                else
                {
                    // The removal happens after the inner loop has broken out, so the list is
                    // never changed while it is being enumerated.
                    currentDeviceList.Remove(elementToRemove);
                }
            }

            // Anything left in currentDeviceList is new
            foreach (ModelDevice element in currentDeviceList)
            {
                // Parent the new device with the interface
                element.ParentId = interfaceElement.PersistentId;
                element.AgentName = interfaceElement.AgentName;
                element.Parent = interfaceElement;
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1} is new", method, element));
                }

                // New devices are added as the hardware's own objects, not as copies.
                list.Add(element);
            }
        }

        /// <summary>
        /// Queries the hardware's interface list on each call, so DoDiscovery queries it once per
        /// interface examined. A match needs an equal AgentName and IsEquivalent. The method
        /// returns false for any interface that is not VXI-Firewire.
        /// </summary>
        private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            bool result = false;

            ModelInterface[] presentList = hw.GetAvailableInterfaces();

            ModelInterfaceVxiFirewire tlInterface = modelInterface as ModelInterfaceVxiFirewire;

            if (tlInterface == null)
            {
                return false;
            }

            foreach (ModelInterface intfc in presentList)
            {
                if (modelInterface.AgentName == intfc.AgentName)
                {
                    ModelInterfaceVxiFirewire modelInterfaceVxi = intfc as ModelInterfaceVxiFirewire;

                    if (modelInterfaceVxi != null &&
                        modelInterfaceVxi.IsEquivalent(tlInterface))
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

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

        /// <summary>
        /// Matches when the record's "Interface" equals the driver name and its agent is this one.
        /// An empty AgentName counts as this agent. For example, a record with Interface equal to
        /// the driver name and AgentName "" is accepted, while one naming another agent is
        /// rejected.
        /// </summary>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            string driveName = raw.GetString("Interface");
            string agent = raw.GetString("AgentName");
            if (agent == string.Empty)
            {
                agent = AgentId;
            }

            bool cr = false;
            if (agent == AgentId && driveName == GetTulipDriverName())
            {
                cr = true;
            }
            return cr;
        }

        /// <summary>
        /// Unlike the interface check, an empty AgentName gets no fallback here: both the agent and
        /// the RecordType must match exactly.
        /// </summary>
        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            string rt = raw.GetString("RecordType");
            string agent = raw.GetString("AgentName");
            bool cr = false;
            if (agent == AgentId && rt == _handledDeviceTypeName)
            {
                cr = true;
            }
            return cr;
        }

        /// <summary>
        /// Returns null for a null record or for one CanReconstituteThis rejects. Common properties
        /// are read first, then the VXI-specific keys. A numeric or boolean value that cannot be
        /// parsed makes the Convert call throw.
        /// </summary>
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

            ModelInterfaceVxiFirewire modelIntfc = new ModelInterfaceVxiFirewire();
            ExtractCommonInterfacePropertiesFromNVPairs(raw, modelIntfc);

            // extract vxi-Firewire specific properties
            string val = raw.GetString("CageIdHi");
            // Parsed as base 16. Convert accepts an optional "0x" prefix, so the "0x%08x" form
            // written by CreateInterfaceRepresentation reads back; for example, "0x0000001a"
            // becomes 26.
            modelIntfc.CageIdHi = Convert.ToUInt32(val, 16);

            val = raw.GetString("CageIdLo");
            modelIntfc.CageIdLo = Convert.ToUInt32(val, 16);

            val = raw.GetString("VmeBusReqLvl");
            modelIntfc.VmeBusRequestLevel = Convert.ToInt32(val);

            val = raw.GetString("RsrcMngrDelay");
            modelIntfc.ResourceManagerDelay = Convert.ToInt32(val);

            val = raw.GetString("ExtClockEnable");
            // Convert.ToBoolean accepts "True" and "False" in any case, which matches how
            // bool.ToString writes these values.
            modelIntfc.EnableExternalClock = Convert.ToBoolean(val);

            val = raw.GetString("UseAllExtendedMem");
            modelIntfc.UseAllOfA24A32 = Convert.ToBoolean(val);

            val = raw.GetString("ExtTrigInLevel");
            // Both the writer (float.ToString) and this reader use the current culture, so the
            // level round-trips only under the same culture.
            modelIntfc.ExternalTrigInLevel = (float)Convert.ToDouble(val);

            modelIntfc.VmeBusTimeout = raw.GetString("VmeBto");

            modelIntfc.ExternalTrigInLogicFamily = raw.GetString("ExtTrigInLogicFamily");

            modelIntfc.TriggerOutPolarity = raw.GetString("ExtTrigOutPolarity");

            modelIntfc.TriggerInPolarity = raw.GetString("ExtTrigInPolarity");

            // Cleared after every property has been assigned, so the returned interface starts out
            // as unchanged whatever those assignments did.
            modelIntfc.Dirty = false;

            return modelIntfc;
        }

        /// <summary>
        /// Key names mirror CreateDeviceRepresentation. "LU" is kept as a string in
        /// VxiLogicalAddress, while "SlotNumber" is read with GetInt.
        /// </summary>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (_log != null)
            {
                LogUtils.MethodName(this, 1);
            }

            if (!CanReconstituteThis(raw))
            {
                return null;
            }

            ModelDeviceVxiFirewire modelDevice = new ModelDeviceVxiFirewire();
            ExtractCommonDevicePropertiesFromNVPairs(raw, modelDevice);

            modelDevice.ModelNumber = raw.GetString("Model");
            modelDevice.SerialNumber = raw.GetString("SerialNumber");
            modelDevice.Manufacturer = raw.GetString("Manufacturer");
            modelDevice.VxiSlotNumber = raw.GetInt("SlotNumber");
            modelDevice.VxiSymName = raw.GetString("VxiSymName");
            modelDevice.VxiBus = raw.GetString("VxiBus");
            modelDevice.VxiLogicalAddress = raw.GetString("LU");

            return modelDevice;
        }

        /// <summary>
        /// The record is keyed by the interface's PersistentId. AgentName is always written as this
        /// agent's id, whatever the interface holds. VXI-specific keys are added only for
        /// VXI-Firewire interfaces.
        /// </summary>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            // Create the interface
            InterfaceDataRecord dataRecord = new InterfaceDataRecord(intfc.PersistentId);
            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, dataRecord);
                dataRecord.AddProperty("AgentName", AgentId);
                dataRecord.AddProperty("VisaIntfType", VisaIntfTypeString);
            }

            ModelInterfaceVxiFirewire iVxi = intfc as ModelInterfaceVxiFirewire;
            if (iVxi != null)
            {
                // Written as "0x" followed by eight lowercase hex digits; for example, 26 becomes
                // "0x0000001a". ReconstituteInterface parses this form back.
                dataRecord.AddProperty("CageIdHi",
                                       string.Format("0x{0:x8}", iVxi.CageIdHi));

                dataRecord.AddProperty("CageIdLo",
                                       string.Format("0x{0:x8}", iVxi.CageIdLo));

                dataRecord.AddProperty("ExtClockEnable", iVxi.EnableExternalClock.ToString());
                dataRecord.AddProperty("RsrcMngrDelay", iVxi.ResourceManagerDelay.ToString());
                dataRecord.AddProperty("UseAllExtendedMem", iVxi.UseAllOfA24A32.ToString());
                dataRecord.AddProperty("VmeBto", iVxi.VmeBusTimeout);

                dataRecord.AddProperty("ExtTrigOutPolarity", iVxi.TriggerOutPolarity.ToString());
                dataRecord.AddProperty("ExtTrigInPolarity", iVxi.TriggerInPolarity.ToString());
                dataRecord.AddProperty("VmeBusReqLvl", iVxi.VmeBusRequestLevel.ToString());
                dataRecord.AddProperty("ExtTrigInLevel", iVxi.ExternalTrigInLevel.ToString());
                dataRecord.AddProperty("ExtTrigInLogicFamily", iVxi.ExternalTrigInLogicFamily.ToString());

            }

            return dataRecord;
        }

        /// <summary>
        /// The record is keyed by the device's ParentId. A device that is not VXI-Firewire gets a
        /// record with no properties added here.
        /// </summary>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }

            // Create the device
            DeviceDataRecord dataRecord = new DeviceDataRecord(device.ParentId);
            if (device is ModelDeviceVxiFirewire)
            {
                AddCommonDevicePropertiesAsNVPairs(device, dataRecord);
                dataRecord.AddProperty("AgentName", AgentId);

                ModelDeviceVxiFirewire devVxi = device as ModelDeviceVxiFirewire;
                
                if (devVxi != null)
                {
                    dataRecord.AddProperty("Model", devVxi.ModelNumber);
                    dataRecord.AddProperty("Manufacturer", devVxi.Manufacturer);
                    dataRecord.AddProperty("SerialNumber", devVxi.SerialNumber);
                    dataRecord.AddProperty("SlotNumber", devVxi.VxiSlotNumber.ToString());
                    dataRecord.AddProperty("VxiSymName", devVxi.VxiSymName);
                    dataRecord.AddProperty("LU", devVxi.VxiLogicalAddress.ToString());
                    dataRecord.AddProperty("VxiBus", devVxi.VxiBus);
                }
            }

            return dataRecord;
        }

        /// <summary>
        /// Prepares a per-logical-unit configuration folder under the common application data
        /// folder, filled from its "defaults" folder. For example, lu 16 gives a folder ending in
        /// "etc\vxi16". Each default .cf file is copied only where that file is missing, so
        /// existing files are kept.
        /// </summary>
        void CopyCfFiles(int lu)
        {
            String method = null;
            if (_log != null)
            {
                method = LogUtils.MethodName(this, 1);
            }

            string ioLibsCfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\Keysight IO Libraries", "VXI");
            // {1:d} formats the logical unit as a plain decimal number.
            string cfgDir = string.Format("{0}\\etc\\vxi{1:d}", ioLibsCfgDir, lu);
            string defDir = string.Format("{0}\\defaults", ioLibsCfgDir);
            string[] files = {"cmdrsrvt.cf", "dynamic.cf", "irq.cf", "names.cf", "oride.cf",
                                 "ttltrig.cf", "vmedev.cf"};

            if (!Directory.Exists(cfgDir))
            {
                try
                {
                    Directory.CreateDirectory(cfgDir);
                }
                catch (Exception e)
                {
                    if (_log != null)
                        _log.Message(string.Format("{0} CreateDir {1} failed {2}", 
                                                        method, cfgDir, e.Message));
                    // If the folder cannot be created, no copy is attempted for this logical unit.
                    return;
                }
            }

            for (int i = 0; i < files.Length; i++)
            {
                string defFile = defDir + "\\" + files[i];
                string cfgFile = string.Format("{0}\\{1}", cfgDir, files[i]);
                if (!File.Exists(cfgFile))
                {
                    try
                    {
                        File.Copy(defFile, cfgFile);
                    }
                    catch (Exception e)
                    {
                        if (_log != null)
                            _log.Message(string.Format("{0} File.Copy {1} {2} failed {3}", 
                                                            method, defFile, cfgFile, e.Message));
                        // The first failed copy stops the loop, so later files in the array are
                        // not copied on that call. Files already present are still skipped next
                        // time.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Numbers each unconfigured interface in the order the hardware returns them. The first
        /// gets LogicalUnit "16", VisaInterfaceId "VXI0" and SiclInterfaceId "vxi0"; the second
        /// gets "17", "VXI1" and "vxi1". Numbering restarts at 0 on every call and does not
        /// consider interfaces already in the model.
        /// </summary>
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            string method = null;
            if (_log != null)
            {
                method = LogUtils.MethodName(this, 1);
            }

            List<ModelInterface> autoModel = new List<ModelInterface>();
            ModelInterface[] unconfigIntfc = GetUnconfiguredInterfaces(model);

            int index = 0;
            foreach (ModelInterface client in unconfigIntfc)
            {
                //Configure the lu
                int lu = 16 + index;
                // Marked Dirty so that the new settings count as changes to be kept.
                client.Dirty = true;
                client.LogicalUnit = lu.ToString();
                client.VisaInterfaceId = "VXI" + index.ToString();
                client.SiclInterfaceId = "vxi" + index.ToString();
                index++;
                if (_log != null)
                    _log.Message(string.Format("{0} add unconfig intfc lu:{1} visa:{2} sicl:{3}", 
                                method, client.LogicalUnit, client.VisaInterfaceId, client.SiclInterfaceId));

                // copy the default .cf files where they are missing
                CopyCfFiles(lu);
                autoModel.Add(client);
                ModelInterfaceVxiFirewire newInterface = client as ModelInterfaceVxiFirewire;

                if (newInterface != null)
                {
                    if (_log != null)
                        _log.Message(string.Format("{0}: adding {1} (CageIdLo={2:d})", 
                                                                  method, newInterface, newInterface.CageIdLo));

                }
            }

            if (_log != null)
            {
                _log.Message(string.Format("{0}: returned count = {1}", method, autoModel.Count));
            }

            // Logs each interface that will be returned.
            if (autoModel.Count > 0)
            {
                foreach (ModelInterface i in autoModel)
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: interface {1}", method, i));
                    } 
                }
            }


            return autoModel.ToArray();

        }

        /// <summary>
        /// Returns the hardware-reported interfaces that have no model counterpart. A counterpart
        /// is a VXI-Firewire interface with the same AgentName that IsEquivalent to the hardware
        /// one. For example, if the hardware reports two interfaces and the model holds an
        /// equivalent of one, only the other is returned. The result is empty when the hardware
        /// object or the model is null.
        /// </summary>
        private ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model)
        {
            string method = null;
            if (_log != null)
            {
                method = LogUtils.MethodName(this, 1);
            }

            List<ModelInterface> RemoteSystemList = new List<ModelInterface>();

            // Get the driver ready
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null && model != null)
            {
                hw.InitializeDll();

                ModelElement[] elements = model.GetInterfaces();
                ModelInterface[] available = hw.GetAvailableInterfaces();
                if (_log != null)
                    _log.Message(string.Format("{0} available VxiFirewire:{1:d}", method, available.Length));

                foreach (ModelInterface lclIntfc in available)
                {
                    ModelInterfaceVxiFirewire ieth = lclIntfc as ModelInterfaceVxiFirewire;
                    bool configured = false;
                    if (_log != null)
                        _log.Message(string.Format("{0} av intfc cageidhi:{1:x} {2:x} ", 
                                method, ieth.CageIdHi, ieth.CageIdLo));
                    
                    // The scan stops at the first matching model interface.
                    foreach (ModelElement modelIntfc in elements)
                    {
                        ModelInterfaceVxiFirewire mie = modelIntfc as ModelInterfaceVxiFirewire;
                        if (mie != null &&
                            mie.AgentName == ieth.AgentName &&
                            mie.IsEquivalent(ieth))
                        {
                            if (_log != null)
                            {
                                _log.Message(string.Format("{0}: visa:{1} lu:{2} already in model", 
                                        method, ieth.VisaName, ieth.LogicalUnit));
                            }
                            configured = true;

                            break;
                        }
                    }

                    // Add the interface if it wasn't already in the model
                    if (configured == false)
                    {
                        if (_log != null)
                        {
                            _log.Message(string.Format("{0}: adding visa:{1} lu{2}",
                                       method, ieth.VisaName, ieth.LogicalUnit));
                        }
                        // Adds the hardware's own object, not a copy, and AutoConfig then changes
                        // it directly.
                        RemoteSystemList.Add(lclIntfc);
                    }    
                }

                hw.UninitializeDll();
            }

            // Return the now configured list
            return RemoteSystemList.ToArray();
        }

        /// <summary>
        /// Static, so every instance shares this lock, and verification calls never overlap their
        /// initialize, verify and uninitialize sequences on the shared hardware object.
        /// </summary>
        private static object VxiFirewireDoVerifyLock = new object();
        /// <summary>
        /// The copy starts as Verified and Failed, so anything that does not clear Failed is
        /// reported as failed. VerifyElement decides whether the element is present; after that,
        /// the result depends on the element's type.
        /// </summary>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            ModelElement newElement = element.MakeCopy();
            newElement.Verified = true;
            newElement.Failed = true;

            lock (VxiFirewireDoVerifyLock)
            {
                string method = null;
                if (_log != null)
                {
                    method = LogUtils.MethodName(this, 1);
                }
                if (_log != null)
                {
                    _log.Message(string.Format("{0} element VisaName:{1}", method, element.VisaName));
                }

                IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
                if (hw != null)
                {
                    hw.InitializeDll();
                    hw.VerifyElement(newElement);
                    hw.UninitializeDll();
                }

                // An element the hardware did not confirm is only logged and returned as failed.
                if (newElement.Failed)
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: {1} is no longer present.", method, newElement.VisaName));
                    }
                }
                else if (newElement is ModelInterfaceVxiFirewire)
                {
                    // A present interface passes with no further checks.
                    newElement.Failed = false; // everything is ok
                }
                else if (newElement is ModelDeviceVxiFirewire)
                {
                    ModelDeviceVxiFirewire vxiDev = newElement as ModelDeviceVxiFirewire;
                    ModelInterfaceVxiFirewire vxiIntfc = null;
                    // The parent is looked up from the original element, because the copy may not
                    // be part of the model.
                    ModelElement client = model.GetParent(element);
                    if (client != null)
                    {
                        vxiIntfc = client as ModelInterfaceVxiFirewire;
                    }

                    if (vxiIntfc != null)
                    {
                        // if there is no other way to verify this device, then query its attributes
                        bool issueIDN = true;
                        // If the model already holds this device with a known firmware revision,
                        // its identity is copied and no hardware query is made.
                        ModelDevice inModelDevice = (ModelDevice)model.FindElementByVisaName(vxiDev.VisaName);
                        if (inModelDevice != null && ! string.IsNullOrEmpty(inModelDevice.FirmwareRevision))
                        {
                            issueIDN = false;
                            vxiDev.Failed = false;
                            vxiDev.Manufacturer = inModelDevice.Manufacturer;
                            vxiDev.ModelNumber = inModelDevice.ModelNumber;
                            vxiDev.SerialNumber = inModelDevice.SerialNumber;
                            vxiDev.FirmwareRevision = inModelDevice.FirmwareRevision;
                            vxiDev.FailedReason = string.Empty;
                            vxiDev.WarningReason = string.Empty;
                            vxiDev.Warning = false;
                        }
                        // A device with open sessions counts as present without a query. Its
                        // identity fields keep whatever values they already had.
                        if (vxiDev.OpenSessionCount > 0)
                        {
                            issueIDN = false;
                            vxiDev.Failed = false;
                            if (_log != null)
                            {
                                _log.Message(string.Format("{0}: {1} is verified because it has {2} open session(s).", method,
                                    vxiDev.VisaName, vxiDev.OpenSessionCount));
                            }
                        }

                        // Failed and Warning follow only from whether the reasons that
                        // GetDeviceAttributes leaves in the data object are empty.
                        if (issueIDN)
                        {
                            DeviceIdentifyingData data = new DeviceIdentifyingData();
                            GetDeviceAttributes(vxiIntfc, vxiDev.VisaName, data);
                            vxiDev.Manufacturer = data.Manufacturer;
                            vxiDev.ModelNumber = data.ModelNumber;
                            vxiDev.SerialNumber = data.SerialNumber;
                            vxiDev.FirmwareRevision = data.FirmwareRevision;
                            vxiDev.FailedReason = data.FailedReason;
                            vxiDev.WarningReason = data.WarningReason;
                            vxiDev.Failed = !string.IsNullOrEmpty(data.FailedReason);
                            vxiDev.Warning = !string.IsNullOrEmpty(data.WarningReason);
                        }
                    }
                    else
                    {
                        // Without a VXI-Firewire parent, the device cannot be queried, so it fails
                        // with a stated reason.
                        vxiDev.Failed = true;
                        vxiDev.FailedReason = "No parent interface for this device was found.";
                    }
                }
                else
                {
                    // Any other element type stays Failed from the initial setting, with a reason
                    // that names its type.
                    newElement.FailedReason = string.Format("{0} not a valid element type.", element.GetType().Name);
                    if (_log != null)
                    {
                        _log.Error(newElement.FailedReason, method);
                    }
                }

                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1} Verified = {2}, Failed = {3}", method, newElement, newElement.Verified,
                                               newElement.Failed));
                }
            }

            return newElement;
        }

        /// <summary>
        /// Queries the hardware's device list for the interface and copies the identity of the
        /// first device whose VisaName matches. The firmware revision is set to "unknown" and the
        /// serial number is built by CreateSerialNumber. When no device matches, the data object is
        /// left unchanged.
        /// </summary>
        private void GetDeviceAttributes(ModelInterfaceVxiFirewire intfc, string visaAddress, DeviceIdentifyingData deviceData)
        {
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            HwConfigVxiFirewire devConfig = hw as HwConfigVxiFirewire;
            ModelDevice[] devList = devConfig.GetAvailableDevices(intfc);

            foreach (ModelDevice d in devList)
            {
                ModelDeviceVxiFirewire vd = d as ModelDeviceVxiFirewire;
                if (vd != null && vd.VisaName == visaAddress)
                {
                    deviceData.FirmwareRevision = "unknown";
                    deviceData.Manufacturer = vd.Manufacturer;
                    deviceData.SerialNumber = vd.CreateSerialNumber(intfc, vd);
                    deviceData.ModelNumber = vd.ModelNumber;
                    return;
                }
            }


            return;
        }

        /// <summary>
        /// No device names are offered for manual adding.
        /// </summary>
        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            return new List<string>();
        }

        /// <summary>
        /// For a VXI-Firewire interface, its data-record properties are converted to an ArgMap. Any
        /// other element gives an empty, case-insensitive property set.
        /// </summary>
        private ArgMap GetElementRepresentation(ModelElement element)
        {
            ModelInterfaceVxiFirewire intfcLan = element as ModelInterfaceVxiFirewire;
            Dictionary<String, String> dict = null;

            if (intfcLan != null)
            {
                InterfaceDataRecord idrDevice = CreateInterfaceRepresentation(intfcLan);
                dict = idrDevice.Properties;
            }
            else
            {
                dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            ArgMap argMap = ApiDataRepresentation.PropertyDictionaryToArgMap(dict);
            return argMap;
        }

        /// <summary>
        /// Returns null for a name without the "VXI-Firewire interface" text, and an empty ArgMap
        /// when no model interface matches. The address runs from the last "VXI" to the end; for
        /// example, "VXI-Firewire interface VXI0" gives "VXI0". That address must equal a VisaName
        /// exactly.
        /// </summary>
        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            string method = LogUtils.MethodName(this, 1);
            if (_log != null)
            {
                _log.Message(string.Format("++{0} deviceName:{1}", method, deviceName));
            }

            ModelElement element = null;

            if (!deviceName.Contains("VXI-Firewire interface"))
            {
                return null;
            }

            int stringIndex = deviceName.LastIndexOf("VXI");
            string visaAddress = deviceName.Substring(stringIndex);

            List<ModelElement> interfaces = model.GetInterfaces().Where(e => e is ModelInterfaceVxiFirewire).ToList();

            for (int i = 0; i < interfaces.Count; i++)
            {
                if (interfaces[i].VisaName == visaAddress)
                {
                    element = interfaces[i];
                    break;
                }
            }

            if (element != null)
            {
                return GetElementRepresentation(element);
            }


            return new ArgMap();
        }

        /// <summary>
        /// Always reports an edit, never an add, and leaves the device name empty. The interface
        /// name runs from the last "VXI" to the end. A name with no "VXI" makes LastIndexOf return
        /// -1, and Substring then throws.
        /// </summary>
        private void ParseName(string name, ref bool isEdit, ref bool isAdd, ref string visaIntfName, ref string visaDevName)
        {
            isEdit = true;
            isAdd = false;

            visaIntfName = string.Empty;
            visaDevName = string.Empty;

            // now find actual addresses
            int stringIndex = name.LastIndexOf("VXI");
            visaIntfName = name.Substring(stringIndex);
        }

        /// <summary>
        /// Builds an edited interface from the given parameters. The first VXI-Firewire model
        /// interface whose VisaName occurs in the parsed name is used, and null is returned when
        /// none does. The parameters must carry Interface and AgentName values that
        /// CanReconstituteThis accepts, along with every key that ReconstituteInterface parses.
        /// </summary>
        public ModelElement ConstructElement(String name, ArgMap parameters, AceModelRestricted model)
        {
            if (_log != null)
            {
                LogUtils.MethodName(this, 1);
            }

            ModelElement element = null;
            Dictionary<string, string> dictionary = ApiDataRepresentation.ArgMapToPropertyDictionary(parameters);

            // extract the interface address from the name
            bool isEdit = false;
            bool isAdd = false;
            string visaIntfName = string.Empty;
            string visaDevName = string.Empty;
            ParseName(name, ref isEdit, ref isAdd, ref visaIntfName, ref visaDevName);

            List<ModelElement> interfaces = model.GetInterfaces().Where(e => e is ModelInterfaceVxiFirewire).ToList();

            ModelInterfaceVxiFirewire selectedInterface = null;
            for (int i = 0; i < interfaces.Count; i++)
            {
                if (visaIntfName.Contains(interfaces[i].VisaName))
                {
                    selectedInterface = interfaces[i] as ModelInterfaceVxiFirewire;
                    break;
                }
            }

            if (selectedInterface == null)
            {return null;}

            InterfaceDataRecord raw = new InterfaceDataRecord(selectedInterface.PersistentId);

            // The record shares the parameter dictionary rather than copying it, so adding
            // RecordType changes that dictionary too. Dictionary.Add throws if the parameters
            // already contain RecordType.
            raw.Properties = dictionary;
            raw.Properties.Add("RecordType", selectedInterface.GetType().Name);

            element = ReconstituteInterface(raw);

            // Override parameters that the user shouldn't be modifying (in this dialog)
            element.VisaName = selectedInterface.VisaName;
            element.PersistentId = selectedInterface.PersistentId;
            element.AgentName = selectedInterface.AgentName;
            ModelInterfaceVxiFirewire mie = element as ModelInterfaceVxiFirewire;
            // The cage ids come from the modeled interface, so the hardware identity never changes
            // through the parameters.
            mie.CageIdHi = selectedInterface.CageIdHi;
            mie.CageIdLo = selectedInterface.CageIdLo;
            
            return element;
        }

        /// <summary>
        /// Produces one name per VXI-Firewire interface, such as "VXI-Firewire interface VXI0".
        /// ConstructElement, GetManualAddParameters and GetEditableParameters parse names in this
        /// form.
        /// </summary>
        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            List<String> retval = new List<string>();

            List<ModelElement> interfaces = model.GetInterfaces().Where(e =>
                                                                          e is ModelInterfaceVxiFirewire).ToList();
            for (int i = 0; i < interfaces.Count; i++)
            {
                string devName = "VXI-Firewire interface";
                string name = string.Format("{0} {1}", devName, interfaces[i].VisaName);
                retval.Add(name);
            }
            return retval;
        }

        /// <summary>
        /// Accepts a name that starts with the prefix, ignoring case, or that contains "8491".
        /// Otherwise, or when no element has the derived address, an empty ArgMap is returned.
        /// </summary>
        public ArgMap GetEditableParameters(string editName, AceModelRestricted model)
        {
            ArgMap result = new ArgMap();

            // Unlike GetManuallyAddableDevice, name here will be in the same format 
            // as what was passed to ConstructElement from the wrapper

            if (editName.StartsWith("VXI-Firewire interface", StringComparison.InvariantCultureIgnoreCase) ||
                editName.Contains("8491"))
            {
                // Replace is case-sensitive, unlike the StartsWith test above. For example,
                // "VXI-Firewire interface VXI0" gives "VXI0" once trimmed.
                string visaAddress = editName.Replace("VXI-Firewire interface", string.Empty).Trim();
                ModelElement element = model.FindElementByVisaName(visaAddress);

                if (element == null)
                {
                    return result;
                }

                result = ApiRepresentationVxiFirewire.MakeInterfaceParameters((ModelInterfaceVxiFirewire)element);
            }

            return result;
        }

        /// <summary>
        /// Deletion is handed entirely to the shared default action.
        /// </summary>
        public List<ModelElement> DeleteDevice(string name, AceModelRestricted model)
        {
            return DefaultDeleteAction.DefaultDeleteDevice(name, model);
        }
    }
}
