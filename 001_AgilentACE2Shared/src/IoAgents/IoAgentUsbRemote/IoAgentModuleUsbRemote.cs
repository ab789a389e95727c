/*
 * Acts as a Prism module for remote USB interfaces and the devices behind them, and serves as the
 * agent for both. Initialize registers this one object in the Unity container under its agent id
 * for each agent role it fills, along with a singleton hardware config object and, if possible, a
 * background discovery process. Discovery and verification then resolve that config object by the
 * same id and bracket their hardware calls with InitializeDll and UninitializeDll. Discovery
 * merges the devices the hardware reports with the model's existing children. Verification
 * refreshes device identity from cached model data or from a remote VISA query that can run on a
 * timed worker thread. The remaining members move elements to and from data records and argument
 * maps for manual add and edit, and they forward remote server searches to a finder, using a
 * progress callback stored beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;
using Agilent.ACE2.Shared;
using Connectivity.CommonOsAbstractions;
using Agilent.ACE2.Shared.RemoteAPI;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.Utilities;
using System.Threading;
using Agilent.ACE2.Shared.Settings;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.DataModels;
using System.Diagnostics;
using static Agilent.ACE2.CommonUtilities.VisaInfo;
using Agilent.ACE2.CommonUtilities;
using static Agilent.ACE2.Shared.DataModels.ModelElementProperties;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentUsbRemote
{
    // IModule is from Prism.  Classes with this interface are discovered automatically by Prism.
    public class IoAgentModuleUsbRemote : IoAgentBase, IBasicAgent, IModule, IDiscoveryStrategySlow, IVerifyStrategy, IInterfaceAgent, IManuallyAdd, IFindAvailableRemoteDevices
    {
        /// <summary>
        /// Display name of the one manually addable item. The add, construct and edit methods match
        /// incoming names against it as a case-insensitive prefix, and GetManuallyEditableDevices
        /// builds edit names as this string, a space and the VISA name.
        /// </summary>
        private const string DEVICE_NAME_UsbInterface = "Remote USB interface";

        /// <summary>
        /// Simple class names, without namespace, of the remote USB interface and device model
        /// types.
        /// </summary>
        readonly string _handledInterfaceTypeName = typeof(ModelInterfaceUsbRemote).Name;
        readonly string _handledDeviceTypeName = typeof(ModelDeviceUsbRemote).Name;
        /// <summary>
        /// LAN protocol taken from the local TCPIP interface in ConstructElement, or reset to
        /// "Automatic" there when no such interface is found.
        /// </summary>
        private string _lanProtocol = "Automatic";

        /// <summary>
        /// Supplied by Prism. Collaborators are resolved from it on demand, so their lifetimes
        /// follow the registrations made in Initialize or elsewhere.
        /// </summary>
        IUnityContainer _container;
        /// <summary>
        /// Stays null when no IAceLog is registered, which is why every log call below is guarded.
        /// </summary>
        IAceLog _log = null;
        /// <summary>
        /// Both id managers are resolved at the end of Initialize and stay null until it runs.
        /// </summary>
        private InterfaceIdManager _visaIdManager;
        private InterfaceIdManager _siclIdManager;
        /// <summary>
        /// Set by PublishProgressMessageTarget and passed to the finder on each FindDevices call.
        /// It is null until set.
        /// </summary>
        private Action<RemoteInfo> progressCallback;

        /// <summary>
        /// With these defaults, DoVerify reads device identity on a worker thread and waits at most
        /// 10000 ms, unless a caller switches SynchronousIoMode on.
        /// </summary>
        public IoAgentModuleUsbRemote(IUnityContainer container)
        {
            _container = container;
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// The same id serves as AgentId and AgentName, as the Unity registration name for every
        /// role registered in Initialize, and as the AgentName written into data records.
        /// </summary>
        public static string GetAgentId()
        {
            return "IoAgentUsbRemote";
        }

        public static string GetTulipDriverName()
        {
            // null means do not export this one as tulip
            return null;
        }

        // Export the interface so others can view it.
        // This function can be called without instantiating an object.
        public static string GetVisaIntfTypeString()
        {
            // Uses the same USB member of the VISA interface type enum that FindDevices passes to
            // the server finder.
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.USB);
        }

        public static bool GetEnableExportDefault()
        {
            // enable is UI setting outlives app history, no need to allow override
            return true;
        }

        public static int GetAutoConfigPriority()
        {
            // interface protocol has lower priority
            return -300;
        }

        /// <summary>
        /// When true, DoVerify runs the identity query on the calling thread with no overall limit
        /// beyond the 2000 ms VISA timeout set per session. When false, it goes through
        /// GetDeviceAttributesTimed.
        /// </summary>
        public bool SynchronousIoMode
        {
            get;
            set;
        }

        /// <summary>
        /// Longest wait DoVerify allows for the worker thread. When it runs out, only a warning is
        /// recorded and the thread is not stopped.
        /// </summary>
        public int AsynchronousIoTimeoutMilliseconds
        {
            get;
            set;
        }

        public string AgentId
        {
            get { return GetAgentId(); }
        }

        /// <summary>
        /// Returns without registering anything when there is no container. Each shared service is
        /// registered only if it is absent, so an existing registration is kept. The config object
        /// must be registered before the background process is built, because that constructor
        /// resolves it by AgentId.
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
                // TransientLifetimeManager makes every Resolve of this interface build a new
                // instance.
                _container.RegisterType<IIoRegistry, IoRegistry>(
                    new TransientLifetimeManager()
                    );
            }

            if (_container.IsRegistered<INonconfigDataManager>() == false)
            {
                _container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>(
                    new TransientLifetimeManager()
                    );
            }

            if (_container.IsRegistered<IIORemoteClientFactory>() == false)
            {
                _container.RegisterType<IIORemoteClientFactory, IORemoteClientFactory>(
                    new TransientLifetimeManager());
            }

            if (_container.IsRegistered<IConfigDll>(AgentId) == false)
            {
                // ContainerControlledLifetimeManager gives one HwConfigUsbRemote per container.
                // Discovery, verification and the background process therefore share it, and their
                // InitializeDll/UninitializeDll pairs act on the same object.
                _container.RegisterType<IConfigDll, HwConfigUsbRemote>(AgentId, new ContainerControlledLifetimeManager());
            }

            // Registering this instance under one name for all six roles means that resolving any
            // of these interfaces by the agent id returns this same object.
            _container.RegisterInstance<IBasicAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IDiscoveryStrategySlow>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IInterfaceAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IManuallyAdd>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IFindAvailableRemoteDevices>(AgentId, this, new ContainerControlledLifetimeManager());

            // The process is created only once per container and only when an IRequestService
            // exists, since its constructor needs one.
            if (!_container.IsRegistered<IDiscoveryBackgroundProcess>(AgentId) && _container.IsRegistered<IRequestService>())
            {
                // The watcher is resolved with its "name" constructor argument overridden by the
                // USB registry path from the app config.
                IWatcher watcher = _container.Resolve<IWatcher>(new ParameterOverride("name", _container.Resolve<IAppConfig>().UsbRegistryPath));
                var bgProcess = new BackgroundProcessUsbRemote(0, _container.Resolve<IRequestService>(), watcher, _container.Resolve<IConfigDll>(AgentId), this, _log);
                _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentId, bgProcess, new ContainerControlledLifetimeManager());
            }

            // Resolved by name, so both "VISAInterfaceIds" and "SICLInterfaceIds" must already be
            // registered when Initialize runs.
            _visaIdManager = _container.Resolve<InterfaceIdManager>("VISAInterfaceIds");
            _siclIdManager = _container.Resolve<InterfaceIdManager>("SICLInterfaceIds");
        }

        // Return a list of ModelElement items that you handle.
        public List<ModelElement> DoDiscoverySlow(ModelElement discoveryRoot, AceModelRestricted model)
        {
            // If discoveryRoot is a remote USB interface, only it is searched. Otherwise every
            // model interface is passed on, and InterfaceDoDiscovery skips the ones of other
            // types. The result holds each interface copy followed by its devices, and it is empty
            // when the config object resolves to null.
            List<ModelElement> results = new List<ModelElement>();
            ModelInterfaceUsbRemote discoveryRootAsInterface = discoveryRoot as ModelInterfaceUsbRemote;

            // Get the UsbRemote hardware object
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
            if (hw != null)
            {
                hw.InitializeDll();
                // It has a collection of ModelInterface objects to get the list of paths.
                ModelElement[] acePaths = model.GetInterfaces();

                if (discoveryRootAsInterface == null)
                {
                    foreach (ModelElement path in acePaths)
                    {
                        InterfaceDoDiscovery(hw, path, model, results);
                    }
                }
                else
                {
                    InterfaceDoDiscovery(hw, discoveryRootAsInterface, model, results);
                }
                // Called once, after all interfaces have been searched.
                hw.UninitializeDll();
            }

            return results;
        }

        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, AceModelRestricted model, List<ModelElement> list)
        {
            // Elements that are not remote USB interfaces add nothing to the list.
            ModelInterfaceUsbRemote intfc = modelInterface as ModelInterfaceUsbRemote;
            if (intfc != null)
            {
                if (_log != null)
                {
                    _log.Message(
                        $"{LogUtils.MethodName(this)}: finding devices on {modelInterface}.");
                }

                // Devices need the interface copied for their parent info.
                ModelInterfaceUsbRemote intfcCopy = (ModelInterfaceUsbRemote)intfc.MakeCopy();
                // old model: missing TcpipInterfaceId - generate for backwards compat
                if (string.IsNullOrEmpty(intfcCopy.TcpipInterfaceId)
                    && !string.IsNullOrEmpty(intfcCopy.LocalLANName))
                {
                    // Fills a missing TcpipInterfaceId from the first TCPIP interface whose SICL
                    // id equals LocalLANName. For example, LocalLANName "lan" matching a TCPIP
                    // interface with SiclInterfaceId "lan" and VisaName "TCPIP0" gives "TCPIP0".
                    // If nothing matches, the field stays empty. Only the copy is changed.
                    ModelInterfaceTcpip modelTcpipInterface;
                    foreach (ModelElement it in model.GetAllElements())
                    {
                        modelTcpipInterface = it as ModelInterfaceTcpip;
                        if (modelTcpipInterface != null
                            && modelTcpipInterface.SiclInterfaceId == intfcCopy.LocalLANName)
                        {
                            intfcCopy.TcpipInterfaceId = modelTcpipInterface.VisaName;
                            break;
                        }
                    }
                }
                list.Add(intfcCopy);
                // The original model interface, not the copy, is passed here, so new devices get
                // the model's element as Parent and its PersistentId as ParentId.
                FindAndUpdateDevices(hw, list, intfc, model);
            }
        }

        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, AceModelRestricted model)
        {
            // Existing children are copied so that the status flags set below do not touch the
            // model's own elements. Example: existing A and B, with hardware reporting A' and C. A
            // matches A' and is returned with its flags cleared, B is returned marked failed, and
            // C is returned as new.
            List<ModelDeviceUsbRemote> existingDevices = new List<ModelDeviceUsbRemote>();

            // Find the devices that are children of this interface.

            foreach (ModelElement element in model.GetChildren(interfaceElement))
            {
                ModelDeviceUsbRemote d = element as ModelDeviceUsbRemote;
                if (d != null)
                {
                    ModelDeviceUsbRemote modelDeviceUsbRemote = (ModelDeviceUsbRemote)d.MakeCopy();
                    existingDevices.Add(modelDeviceUsbRemote);
                }
            }
            // build a list of discovered devices, 
            List<ModelDevice> discoveredList = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));
            foreach (ModelDeviceUsbRemote remote in existingDevices)
            {
                ModelDevice newDevice = null;

                // Set up for the new list.
                foreach (ModelDevice discovered in discoveredList)
                {
                    // The first equivalent discovered device wins. The copy of the existing device
                    // is what gets returned, so its saved properties are kept, with Verified,
                    // Failed and Deleted reset to false.
                    if (discovered.IsEquivalent(remote))
                    {
                        ModelDeviceUsbRemote discoveryDevice = (ModelDeviceUsbRemote)remote.MakeCopy();
                        discoveryDevice.Verified = false;
                        discoveryDevice.Failed = false;
                        discoveryDevice.Deleted = false;
                        list.Add(discoveryDevice);
                        newDevice = discovered;
                        break;
                    }
                }

                // If this is an existing device that was not found this time, record it as failed.
                if (newDevice == null)
                {
                    ModelDeviceUsbRemote notFoundResult = (ModelDeviceUsbRemote)remote.MakeCopy();
                    notFoundResult.Failed = true;
                    list.Add(notFoundResult);
                }
                else
                {
                    // Removing the match keeps it from being reported again as new, and stops it
                    // from matching a second existing device.
                    discoveredList.Remove(newDevice);
                }
            }

            // Any left over in discoveredList are new instruments.
            foreach (ModelDevice newDevice in discoveredList)
            {
                // Assign the parent.
                newDevice.ParentId = interfaceElement.PersistentId;
                // The agent name comes from the parent interface rather than from AgentId, so a
                // new device carries whatever agent name its interface has.
                newDevice.AgentName = interfaceElement.AgentName;
                newDevice.Parent = interfaceElement;

                if (_log != null)
                {
                    _log.Message(
                        $"{LogUtils.MethodName(this)}: {newDevice} is new");
                }
                list.Add(newDevice);
            }

        }

        public string AgentName
        {
            // DoDiscoverySlow, GetUnconfiguredInterfaces and DoVerify resolve the config object by
            // this name, so it must equal the AgentId used as its registration name in Initialize.
            get { return GetAgentId(); }
        }

        // Export the interface so others can view it.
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

        // Return 'true' if this agent is responsible (based on its agent_type name in the data representation).
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            string raw_Interface = raw.GetString("Interface");
            string raw_VisaName = raw.GetString("VisaName").ToUpper();
            string raw_AgentName = raw.GetString("AgentName");
            // An empty AgentName counts as this agent's, so records saved without one are claimed
            // as long as the VISA name fits.
            if (raw_AgentName == string.Empty)
            {
                raw_AgentName = AgentId;
            }
            bool acceptableRawData = false;

            string raw_recType = raw.GetString("RecordType");

            // Interfaces defined by this agent type have no Interface name specified.  
            if (raw_AgentName == AgentId)
            {
                // The name is upper-cased first, so "usb3" and "USB3" both pass, as does any name
                // containing USB anywhere. A record naming another agent is rejected even when its
                // VISA name contains USB.
                if (raw_VisaName.Contains("USB"))
                {
                    acceptableRawData = true;
                }
            }

            return acceptableRawData;
        }

        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            string raw_Interface = raw.GetString("Interface");
            string raw_VisaAddress = raw.GetString("VisaAddress").ToUpper();
            string raw_SiclAddress = raw.GetString("SiclAddress");
            string raw_AgentName = raw.GetString("AgentName");
            if (raw_AgentName == string.Empty)
            {
                raw_AgentName = AgentId;
            }
            bool acceptableRawData = false;

            string raw_recType = raw.GetString("RecordType");
            // Instrument records are claimed when the agent name is ours, the upper-cased VISA
            // address contains USB but not VISAINTFRSRC, and the SICL address contains "[", the
            // bracket that encloses the host in the LAN names ConstructElement builds.
            if (raw_recType == "Instrument")
            {
                if (raw_AgentName == GetAgentId()
                    && raw_VisaAddress.Contains("USB")
                    && !raw_VisaAddress.Contains("VISAINTFRSRC")
                    && raw_SiclAddress.Contains("["))
                {
                    // if this is a remote USB device, return true if
                    //      AgentName matches us
                    acceptableRawData = true;
                }
            }
            // otherwise return true if
            //      interface matches the tulip name of a (non-remote) USB interface,      and
            //      AgentName matches us
            else if (raw_AgentName == AgentId
                && raw_Interface == GetTulipDriverName())
            {
                // Records of other types match only when their Interface string equals
                // GetTulipDriverName(), which returns null.
                acceptableRawData = true;
            }
            return acceptableRawData;
        }

        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            // Null and foreign records both yield null rather than an exception.
            if (raw == null)
                return null;

            if (!CanReconstituteThis(raw))
            {
                return null;
            }

            ModelInterfaceUsbRemote iface = new ModelInterfaceUsbRemote();

            // get the common properties from the driver
            ExtractCommonInterfacePropertiesFromNVPairs(raw, iface);

            // If the raw data has no agent name defined, this is the first discovery pass for
            // this interface.  Assign our agent name to it.

            string raw_ag = raw.GetString("AgentName");
            // A nonempty record AgentName is left as ExtractCommonInterfacePropertiesFromNVPairs
            // set it. These five keys mirror the ones CreateInterfaceRepresentation writes.
            if (string.IsNullOrEmpty(raw_ag))
            {
                iface.AgentName = AgentId;
            }
            iface.Hostname = raw.GetString("Hostname");
            iface.RemoteSiclIntf = raw.GetString("RemoteSiclIntf");
            iface.LocalLANName = raw.GetString("LocalLANName");
            iface.LANName = raw.GetString("LANName");
            iface.TcpipInterfaceId = raw.GetString("TcpipInterfaceId");
            // Cleared last, after all the property assignments, so the rebuilt interface starts
            // out unmodified.
            iface.Dirty = false;
            return iface;
        }

        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            // Returns null for records CanReconstituteThis rejects, including every non-Instrument
            // record that fails the null Interface match.
            if (!CanReconstituteThis(raw))
            {
                return null;
            }

            ModelDeviceUsbRemote device = new ModelDeviceUsbRemote();

            // get the common properties from the driver
            ExtractCommonDevicePropertiesFromNVPairs(raw, device);

            // If the raw data has no agent name defined, this is an old saved config from
            // a build that didn't have the name.  Assign our agent name to it.
            string raw_ag = raw.GetString("AgentName");
            if (string.IsNullOrEmpty(raw_ag))
            {
                device.AgentName = AgentId;
            }

            // Give the device our ID if it doesn't already have one.
            if (device.PersistentId == null)
            {
                // Falls back to the record's PersistentId only when the common extraction left the
                // id null.
                device.PersistentId = raw.GetString("PersistentId");
            }

            return device;
        }

        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }
            // The interface record is keyed by the interface's own PersistentId. The device record
            // below is keyed by the device's ParentId.
            InterfaceDataRecord raw = new InterfaceDataRecord(intfc.PersistentId);

            if (intfc != null)
            {
                // get the common properties from the driver
                AddCommonInterfacePropertiesAsNVPairs(intfc, raw);

                // add the properties that pertain (only) to this class and are unique to VISA interfaces
                raw.AddProperty("AgentName", AgentId);
                // AgentName is always written as this agent's id, whatever the element carried.
                raw.AddProperty("VisaIntfType", VisaIntfTypeString);
            }

            ModelInterfaceUsbRemote typedElement = intfc as ModelInterfaceUsbRemote;
            // add the properties that pertain (only) to this class and are unique to USB interfaces
            if (typedElement != null)
            {
                // These five keys are read back by ReconstituteInterface, so renaming one here
                // requires renaming it there too.
                raw.AddProperty("Hostname", typedElement.Hostname);

                raw.AddProperty("RemoteSiclIntf", typedElement.RemoteSiclIntf);

                raw.AddProperty("LocalLANName", typedElement.LocalLANName);

                raw.AddProperty("LANName", typedElement.LANName);

                raw.AddProperty("TcpipInterfaceId", typedElement.TcpipInterfaceId);
            }

            return raw;
        }

        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }
            // A device that is not a remote USB device yields a record holding only the parent id,
            // with no properties added.
            DeviceDataRecord raw = new DeviceDataRecord(device.ParentId);

            if (device is ModelDeviceUsbRemote)
            {
                // get the common properties from the driver
                AddCommonDevicePropertiesAsNVPairs(device, raw);

                // add the properties that pertain (only) to this class and are unique to remote USB devices
                raw.AddProperty("AgentName", AgentId);
                ModelDeviceUsbRemote typedDevice = device as ModelDeviceUsbRemote;
            }
            return raw;
        }

        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            // Returns an empty array on every call, so this agent offers no interfaces for
            // automatic configuration.
            List<ModelInterface> newIfaces = new List<ModelInterface>();

            return newIfaces.ToArray();
        }

        private ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model)
        {
            // Returns the interfaces the hardware reports that are not yet in the model. The
            // result is empty when the config object or the model is null.
            List<ModelInterface> newIfaces = new List<ModelInterface>();
            IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);

            if (hw != null && model != null)
            {
                // Step 2:  add potential interfaces to list
                hw.InitializeDll();
            }
            else
            {
                return newIfaces.ToArray();
            }
            // Step 1:  get interfaces already configured
            ModelElement[] existing = model.GetInterfaces();

            // Step 2:  (hw interface supplies list of found interfaces available)
            ModelInterface[] available = hw.GetAvailableInterfaces();

            foreach (ModelInterface potential in available)
            {
                ModelInterfaceUsbRemote modelPotential = potential as ModelInterfaceUsbRemote;
                bool found = false;

                // Step 3:  remove duplicates
                foreach (ModelElement model_existing in existing)
                {
                    ModelInterfaceUsbRemote modelExisting_interfaceUsbRemote = model_existing as ModelInterfaceUsbRemote;
                    // Counts as a duplicate only when an existing remote USB interface has the
                    // same agent name and IsEquivalent holds. Model interfaces of other types
                    // never match.
                    if (modelExisting_interfaceUsbRemote != null
                        && modelExisting_interfaceUsbRemote.AgentName == modelPotential.AgentName
                        && modelExisting_interfaceUsbRemote.IsEquivalent(modelPotential))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    newIfaces.Add(potential);
                }
            }
            return newIfaces.ToArray();
        }

        // Verify the specified element - check if it is still present in the system.
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            // All changes go to a copy. Verified and Failed both start true, so the element stays
            // failed unless VerifyElement clears Failed, for example when the config object cannot
            // be resolved.
            ModelElement returnedElement = element.MakeCopy();

            // Set verification status.
            returnedElement.Verified = true;
            returnedElement.Failed = true;

            // Build an IConfigDll object.  The IConfigDllVisa class holds common processing for 
            // all agents using VISA addressing.  This object will also get sic addresses.
            IConfigDll configUsbRemote = _container.Resolve<IConfigDll>(AgentName);

            if (configUsbRemote != null)
            {
                configUsbRemote.InitializeDll();
                configUsbRemote.VerifyElement(returnedElement);
                configUsbRemote.UninitializeDll();
            }

            if (returnedElement.Failed)
            {
                if (_log != null)
                {
                    _log.Message(
                        $"{LogUtils.MethodName(this)}: {returnedElement.VisaName} is not present.");
                }
            }
            else
            {
                // An interface that passes needs no further work. Only a device goes on to the
                // identity refresh.
                ModelInterfaceUsbRemote typedIface = returnedElement as ModelInterfaceUsbRemote;
                if (typedIface != null)
                {
                    // nothing done currently for interfaces
                }
                else
                {
                    ModelDeviceUsbRemote typedDevice = returnedElement as ModelDeviceUsbRemote;
                    if (typedDevice != null)
                    {
                        ModelInterfaceUsbRemote modelInterfaceUsbRemote = null;
                        // The parent is looked up with the original element, because the copy is
                        // not part of the model.
                        ModelElement foundParent = model.GetParent(element);
                        if (foundParent != null)
                        {
                            modelInterfaceUsbRemote = foundParent as ModelInterfaceUsbRemote;
                        }
                        if (modelInterfaceUsbRemote != null)
                        {
                            typedDevice.LastKnownParentVisaName = modelInterfaceUsbRemote.VisaName;
                            // Stores the parent's LANName, which has the local[host]:remote form
                            // built in ConstructElement, as the device's last known SICL parent.
                            typedDevice.LastKnownParentSiclInterfaceId = modelInterfaceUsbRemote.LANName;
                            bool needIdn = true;

                            // Finds the model's element with the same VISA name, so identity data
                            // already read for it can be reused.
                            ModelDevice devCopy = (ModelDevice)model.FindElementByVisaName(typedDevice.VisaName);

                            /// 2013-01-29
                            /// we don't want to get device attributes from the SICL address
                            /// as a substitute for remote visa - bad idea, causes delays
                            /// If device found in data manager has SCPI data from a SCPI query,
                            /// we're done.
                            if (devCopy != null
                                && !string.IsNullOrEmpty(devCopy.FirmwareRevision))
                            {
                                // A nonempty FirmwareRevision on the model's element shows
                                // identity was read before. Its values are copied, the device is
                                // marked good with empty reasons, and no I/O is done.
                                needIdn = false;
                                typedDevice.Failed = false;
                                typedDevice.Manufacturer = devCopy.Manufacturer;
                                typedDevice.ModelNumber = devCopy.ModelNumber;
                                typedDevice.SerialNumber = devCopy.SerialNumber;
                                typedDevice.FirmwareRevision = devCopy.FirmwareRevision;
                                typedDevice.FailedReason = string.Empty;
                                typedDevice.WarningReason = string.Empty;
                                typedDevice.Warning = false;
                            }

                            if (needIdn)
                            {
                                // A fresh data object, whose fields stay empty for any part of the
                                // query that fails.
                                DeviceIdentifyingData deviceIdData = new DeviceIdentifyingData();

                                /// 2013-01-29
                                /// we don't want to get device attributes from the SICL address
                                /// as a substitute for remote visa - bad idea, causes delays
                                /// get it via the parent interface
                                if (SynchronousIoMode)
                                {
                                    GetDeviceAttributes(typedDevice.VisaName, deviceIdData);
                                }
                                else
                                {
                                    GetDeviceAttributesTimed(typedDevice.VisaName, deviceIdData, AsynchronousIoTimeoutMilliseconds);
                                }

                                // Manufacturer, model and firmware are overwritten only by
                                // nonempty query results, so a failed read keeps the earlier
                                // values. The serial number is filled only when the device had
                                // none.
                                if (!string.IsNullOrEmpty(deviceIdData.Manufacturer))
                                {
                                    typedDevice.Manufacturer = deviceIdData.Manufacturer;
                                }

                                if (!string.IsNullOrEmpty(deviceIdData.ModelNumber))
                                {
                                    typedDevice.ModelNumber = deviceIdData.ModelNumber;
                                }

                                if (string.IsNullOrEmpty(typedDevice.SerialNumber))
                                {
                                    typedDevice.SerialNumber = deviceIdData.SerialNumber;
                                }

                                if (!string.IsNullOrEmpty(deviceIdData.FirmwareRevision))
                                {
                                    typedDevice.FirmwareRevision = deviceIdData.FirmwareRevision;
                                }
                                // The status follows the query's reasons. A timeout alone gives
                                // Warning true and Failed false, while any failure reason marks
                                // the device failed.
                                typedDevice.FailedReason = deviceIdData.FailedReason;
                                typedDevice.WarningReason = deviceIdData.WarningReason;
                                typedDevice.Failed = !string.IsNullOrEmpty(deviceIdData.FailedReason);
                                typedDevice.Warning = !string.IsNullOrEmpty(deviceIdData.WarningReason);
                            }
                        }
                        else
                        {
                            // A device whose parent is missing or is not a remote USB interface is
                            // failed without any I/O.
                            typedDevice.Failed = true;
                            typedDevice.FailedReason = "No parent interface was found for this device.";
                        }
                    }
                    else
                    {
                        // This element passed VerifyElement but is neither kind handled here. It
                        // gets a reason, but Failed stays false.
                        returnedElement.FailedReason = "This is not a valid element for this agent.";
                        if (_log != null)
                        {
                            _log.Error(returnedElement.FailedReason, LogUtils.MethodName(this));
                        }
                    }
                }
            }
            return returnedElement;

        }

        private void GetDeviceAttributesTimed(string visaAddress, DeviceIdentifyingData deviceData, int timeoutMs)
        {
            // The query runs on its own thread so the caller can stop waiting. The thread writes
            // into the same deviceData object the caller reads afterwards.
            Thread thread = new Thread(() =>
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
                        _log.Error(string.Format("ThreadInterruptException while processing {0}", visaAddress), LogUtils.MethodName(this));
                    }
                }
                return;
            });

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Restart();
            // As a background thread, a hung VISA call on it does not keep the process alive at
            // exit.
            thread.IsBackground = true;
            thread.Start();
            // Join returns false when timeoutMs runs out. Only a warning is recorded then, and the
            // thread keeps running.
            if (!thread.Join(timeoutMs))
            {
                deviceData.WarningReason = "Timeout while getting device attributes";
                if (_log != null)
                {
                    _log.Error(string.Format("Timeout while getting device attributes of {0}", visaAddress), LogUtils.MethodName(this));
                }
            }
            stopwatch.Stop();

            // With no failure reason, the log shows the identification string. Otherwise it shows
            // the failure. The {1,5} format right-aligns the elapsed milliseconds in five
            // characters, for example "  250".
            if (deviceData.FailedReason == string.Empty)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} IDN = {3}",
                         LogUtils.MethodName(this),
                         stopwatch.ElapsedMilliseconds,
                         visaAddress, deviceData.IdnString));
                }
            }
            else
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} failed - {3}" ,
                        LogUtils.MethodName(this),
                        stopwatch.ElapsedMilliseconds,
                        visaAddress, deviceData.FailedReason));
                }
            }

            // A warning, such as the timeout above, is logged in addition to the success or
            // failure line.
            if (deviceData.WarningReason != string.Empty)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: {1,5} milliseconds: {2} warning - {3}" ,
                        LogUtils.MethodName(this),
                        stopwatch.ElapsedMilliseconds,
                        visaAddress, deviceData.WarningReason));
                }
            }
        }

        private void GetDeviceAttributes(string visaAddress, DeviceIdentifyingData deviceData)
        {
            // The steps run in this order: get a remote client, select the vendor VISA, open the
            // default resource manager, open the device, set the timeout, read the identification,
            // close the device, close the manager, and return the client. Every failure ends as a
            // FailedReason rather than an exception.
            try
            {
                var ioRemote = _container.Resolve<IIORemoteClientFactory>();
                IIORemoteClient remoteClient = ioRemote.GetRemoteAgilentVisaClient();

                if (remoteClient != null)
                {
                    remoteClient.SetUseAgilentVisa(true);
                    // Starts as an I/O error. VISA reports success and its warnings as
                    // non-negative values, so each ">= VI_SUCCESS" test accepts both.
                    int status = VisaBase.VI_ERROR_IO;
                    int defaultRm;
                    status = remoteClient.ViOpenDefaultRM(out defaultRm);
                    if (status >= VisaBase.VI_SUCCESS)
                    {
                        int visaDevice;
                        status = remoteClient.ViOpen(defaultRm, visaAddress, VisaBase.VI_NULL, VisaBase.VI_NULL, out visaDevice);
                        if (status >= VisaBase.VI_SUCCESS)
                        {
                            try
                            {
                                ((IVisaIo)remoteClient).ViSetAttribute(visaDevice, VisaBase.VI_ATTR_TMO_VALUE, 2000);    // time out after 2000 ms
                                // Exceptions from setting the timeout or reading the
                                // identification are caught here, so the ViClose on the device
                                // below still runs.
                                deviceData.ReadAndParseIdnStringData(remoteClient, visaDevice, visaAddress, false, VisaBase.VI_NULL, null);
                            }
                            catch (Exception ex)
                            {
                                deviceData.FailedReason = string.Format("{0} threw an exception: {1}", LogUtils.MethodName(this), ex);
                            }
                            // Runs on every path after a successful open, including after a caught
                            // exception.
                            remoteClient.ViClose(visaDevice);

                            // An actual device must have I/O.  If there is no contact, do not display an empty string.
                            if (!string.IsNullOrEmpty(deviceData.Manufacturer) && string.IsNullOrEmpty(deviceData.FirmwareRevision))
                            {
                                // A manufacturer without a firmware revision means the device did
                                // answer, so "<unknown>" is stored instead of an empty string.
                                deviceData.FirmwareRevision = "<unknown>";
                            }
                        }
                        else
                        {
                            if (_log != null)
                            {
                                _log.Message(string.Format("{0}: viOpen({1}) ERROR", LogUtils.MethodName(this), visaAddress));
                            }
                            // Only the status text is kept as the reason. DoVerify then marks the
                            // device failed.
                            deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(status);
                        }
                    }
                    else
                    {
                        deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(status);
                    }
                    // Runs after both branches, including the one where opening the resource
                    // manager failed.
                    remoteClient.ViClose(defaultRm);
                }
                // The client goes back to the factory whether or not it was null.
                ioRemote.UngetRemoteClient(remoteClient);
            }
            catch (Exception ex)
            {
                // Any exception, including one from resolving the factory, ends up as the failure
                // reason, so nothing propagates to DoVerify.
                deviceData.FailedReason = string.Format("{0} threw an exception: {1}", LogUtils.MethodName(this), ex);
            }
        }


        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            // Always exactly one entry, the remote USB interface display name.
            return new List<String> { DEVICE_NAME_UsbInterface };
        }

        /// <summary>
        /// Gets the used Visa Ids.
        /// </summary>
        /// <param name="model">The AceModelRestricted.</param>
        /// <param name="baseInterfaceName">The base interface name.</param>
        /// <returns>The list of used visa Id.</returns>
        private List<string> GetUsedVisaIds(AceModelRestricted model, string baseInterfaceName)
        {
            // For example, a "USB" type with interfaces USB0 and USB2 in the model gives ["USB0",
            // "USB2"].
            ModelElement[] intfces = model.GetInterfacesOfVisaType(baseInterfaceName);
            List<string> returnIds = new List<string>();
            for (int i = 0; i < intfces.Count(); i++)
            {
                returnIds.Add(intfces[i].VisaName);
            }
            return returnIds;
        }

        /// <summary>
        /// Gets the available Tcpip addresses.
        /// </summary>
        /// <param name="model">The AceModelRestricted.</param>
        /// <returns>The list of available Tcpip addresses.</returns>
        private List<string> GetAvailableTcpipAddresses(AceModelRestricted model)
        {
            // Same collection as GetUsedVisaIds, fixed to the TCPIP type.
            ModelElement[] intfces = model.GetInterfacesOfVisaType("TCPIP");
            List<string> returnIds = new List<string>();
            for (int i = 0; i < intfces.Count(); i++)
            {
                returnIds.Add(intfces[i].VisaName);
            }
            return returnIds;
        }

        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            // Returns an empty ArgMap for unknown names and when no free number exists. Otherwise
            // it returns the parameters for a new, statically defined interface.
            string m = LogUtils.MethodName(this);
            if (_log != null)
            {
                _log.Message(string.Format("++{0} deviceName:{1}", m, deviceName));
            }
            ArgMap argMap = new ArgMap();
            ModelInterfaceUsbRemote newInterface = null;
            int maxUsbRemoteNumber = 255;
            if (deviceName.StartsWith(DEVICE_NAME_UsbInterface, StringComparison.InvariantCultureIgnoreCase))
            {
                string interfaceString = "USB";
                // Construct Interface
                newInterface = new ModelInterfaceUsbRemote();
                if (newInterface == null)
                {
                    return argMap;
                }
                // The following code gets a new/free USBRemote VISA name
                List<string> usedVisaNames = GetUsedVisaIds(model, interfaceString);
                // Numbering starts at 1, so USB0 is never chosen. For example, with USB0, USB1 and
                // USB3 used, i=1 gives USB1, which is taken, and i=2 gives USB2, which is free.
                int startIndex = 1;
                bool idFound = false;
                // Starting from 1 loop up to find a USBRemote number that does not exist in the connection tree of the ACE GUI
                for (int i = startIndex; i <= maxUsbRemoteNumber; i++)
                {
                    string newInterfaceVisaName = interfaceString + i;
                    // Contains compares exactly, so a used name with different letter case does
                    // not block the candidate.
                    if (!usedVisaNames.Contains(newInterfaceVisaName))
                    {
                        newInterface.VisaInterfaceId = newInterfaceVisaName;
                        idFound = true;
                        break;
                    }
                }


                if (!idFound)
                {
                    return argMap;
                }

                newInterface.StaticallyDefined = true;
                argMap = ApiRepresentationUsbRemote.MakeInterfaceParameters(this, newInterface);

            }
            else
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0} deviceName:{1}, unknown device type", m, deviceName));
                }
            }
            return argMap;
        }

        public ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model)
        {
            ModelElement element = null;
            // The parameter map must hold a "PersistentId" key, because the dictionary indexer
            // throws KeyNotFoundException when it is missing.
            Dictionary<string, string> raw = ApiDataRepresentation.ArgMapToPropertyDictionary(parameters);
            string id = raw["PersistentId"];
            if (name.StartsWith(DEVICE_NAME_UsbInterface, StringComparison.InvariantCultureIgnoreCase))
            {
                InterfaceDataRecord raw_uusbr = new InterfaceDataRecord(id);
                raw_uusbr.Properties = raw;
                // Null here when the record fails CanReconstituteThis, for example when its
                // VisaName contains no USB. The TCPIP lookup below still updates _lanProtocol in
                // that case.
                element = ReconstituteInterface(raw_uusbr);

                string tcpipIntfVisaName = raw_uusbr.GetString("TcpipInterfaceId");
                // A null or empty TcpipInterfaceId falls back to the TCPIP interface named
                // "TCPIP0".
                string localTcpipIntfVisaName = tcpipIntfVisaName == null || tcpipIntfVisaName == "" ? "TCPIP0" : tcpipIntfVisaName;
                ModelInterfaceTcpip modelIntf = (ModelInterfaceTcpip)model.FindElementByVisaName(localTcpipIntfVisaName);
                string localSiclLanName;
                if (modelIntf != null)
                {
                    // The local TCPIP interface supplies both the SICL LAN name and the LAN
                    // protocol. When it is absent, "lan" and "Automatic" are used instead.
                    localSiclLanName = modelIntf.SiclInterfaceId;
                    _lanProtocol = modelIntf.LanProtocol;
                }
                else
                {
                    localSiclLanName = "lan";
                    _lanProtocol = "Automatic";
                }
                // override LocalLANName and LANName with values from ace model tree
                ModelInterfaceUsbRemote ur = element as ModelInterfaceUsbRemote;
                if (ur != null)
                {
                    ur.LocalLANName = localSiclLanName;
                    // Overrides whatever the parameters held. For example, LocalLANName "lan",
                    // Hostname "host1" and RemoteSiclIntf "usb0" give "lan[host1]:usb0".
                    ur.LANName = $"{ur.LocalLANName}[{ur.Hostname}]:{ur.RemoteSiclIntf}";
                }
            }

            // The parent is filled in from ParentId only when it is still unset. ParentId must be
            // non-null here, since its Length is read.
            if (element != null && element.Parent == null && element.ParentId.Length > 0)
            {
                element.Parent = model.FindElementById(element.ParentId);
            }
            return element;
        }

        /// <summary>
        /// List the interfaces that are available to be edited.
        /// For now, just return the RemoteInterfaces in the model
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            List<string> returnIds = new List<string>();

            // Produces one entry per remote USB interface, such as "Remote USB interface USB1", in
            // the form GetEditableParameters takes apart again.
            List<String> interfaceIds = model.GetInterfaces()
                .Where(e => e is ModelInterfaceUsbRemote)
                .Select(e => string.Format("{0} {1}", DEVICE_NAME_UsbInterface, e.VisaName)).ToList();
            returnIds.AddRange(interfaceIds);

            return returnIds;
        }

        public ArgMap GetEditableParameters(string editName, AceModelRestricted model)
        {
            ArgMap am = new ArgMap();
            string edit_VisaAddress = string.Empty;
            if (editName.StartsWith(DEVICE_NAME_UsbInterface, StringComparison.InvariantCultureIgnoreCase))
            {
                // Removes every occurrence of the display name and trims, so "Remote USB interface
                // USB1" becomes "USB1".
                edit_VisaAddress = editName.Replace(DEVICE_NAME_UsbInterface, string.Empty).Trim();
                ModelElement modelElement = model.FindElementByVisaName(edit_VisaAddress);
                if (modelElement == null)
                {
                    return am;
                }
                // The cast expects the element found under that VISA name to be a remote USB
                // interface.
                am = ApiRepresentationUsbRemote.MakeInterfaceParameters(
                        this, 
                        (ModelInterfaceUsbRemote)modelElement);
            }
            return am;
        }

        public List<ModelElement> DeleteDevice(string name, AceModelRestricted model)
        {
            // Deletion uses the shared default action, with nothing specific to this agent.
            return DefaultDeleteAction.DefaultDeleteDevice(name, model);
        }

        /// <summary>
        /// This method gets remote interfaces/systems from the local LAN and adds them to the ACE model
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="localSiclLanName"></param>
        /// <returns></returns>
        public List<RemoteInfo> FindDevices(FindScope scope, string localSiclLanName)
        {
            List<RemoteInfo> retVal;
            // Asks the finder for USB servers reachable through the given local SICL LAN name. It
            // passes the stored callback, which is null unless PublishProgressMessageTarget was
            // called first.
            IFindRemoteInterfaces finder = _container.Resolve<IFindRemoteInterfaces>();

            retVal = finder.DiscoverServers(VisaInterfaceType.USB, localSiclLanName, progressCallback);

            return retVal;
        }

        public void PublishProgressMessageTarget(Action<RemoteInfo> callback)
        {
            // Affects only FindDevices calls made after this point.
            progressCallback = callback;
        }


        public void CancelFind()
        {
            // This reaches a running FindDevices only if the container returns the same finder
            // object both times, which depends on how IFindRemoteInterfaces is registered.
            IFindRemoteInterfaces finder = _container.Resolve<IFindRemoteInterfaces>();
            finder.CancelFind();
        }
    }
}
