/*
 * Implements the LAN/TCPIP IO agent. Initialize registers this object in the Unity container under
 * its agent id in six roles: basic agent, slow discovery, verify, interface agent, manual add and
 * background process. It also resolves the LXI provider and request service; only Initialize sets
 * these, so it must run before discovery or verification can do LXI checks or DNS lookups.
 * Discovery copies TCPIP interfaces and their model children, marking them Deleted when an
 * interface is absent, and expands mDNS LXI instruments into one device per usable VISA address.
 * Verification chooses a method from each device's DetailsSource, merges data from equivalent
 * static and mDNS model devices, and may fill in a host name by reverse DNS. Reconstitute and
 * Create methods convert between elements and name-value records; manual add, edit and a
 * background watcher task build on these.
 */
using Connectivity.CommonOsAbstractions;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.Configurator;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.IoAgents.Vxi11LxiApi;
using Agilent.ACE2.Shared.RemoteAPI;
using Agilent.ACE2.Shared.Utilities;
using Agilent.Tlo.Kf.Comm;
using Agilent.TMFramework.Connectivity.MdnsBrowser;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentLan
{
    /// <summary>
    /// Class for a LAN agent which handles standard LAN/TCPIP interfaces and instruments using one of
    /// VXI-11, HiSlip, socket, or VISA-specific ... protocols.
    /// Some Implementation Notes: MDNS verified devices get Failed set to false. Non-mDNS verified devices get Verified true.
    /// Non-MDNS devices never get Verified set to false. If a Static device becomes equivalent to another Static device, it
    /// gets Deleted set to true.
    /// If a verify discovers the element exists, the verified element will be equivalent to the original element, except
    /// that the ModelNumber, manufacturer, and serial number may be updated. 
    /// The Failed member will always be updated to reflect whether discovery was successful. Success on a non-LAN element 
    /// may eventually cause DNS lookup on LAN devices.
    /// If discovery finds additional devices, they are added to the list, which will cause Verify to be called to verify
    /// them.
    /// If a Static defn of a device at a specific IP Address becomes equivalent to an MDNS device at that IP Address, it
    /// becomes MDNS verified, and is marked automatic at that IP Address until the defn is edited again.
    /// </summary>
    public class IoAgentModuleTcpip : IoAgentBase, IBasicAgent, IModule, IDiscoveryStrategySlow, IVerifyStrategy, IInterfaceAgent, IManuallyAdd, IDiscoveryBackgroundProcess
    {
        /// <summary>
        /// Attribute identifier passed to ViSetAttribute in PerformIdnQuery together with the value
        /// 5000. It is applied to each session right after it opens and before the *IDN? exchange.
        /// </summary>
        private const int ViAttrTmoValue = 0x3FFF001A;

        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceTcpip).Name;
        /// <summary>
        /// Matched against a device record's RecordType in CanReconstituteThis(DeviceDataRecord);
        /// the literal "Instrument" is accepted there as an alternative.
        /// </summary>
        private readonly string _handledDeviceTypeName = typeof(ModelDeviceTcpip).Name;
        /// <summary>
        /// Every dependency comes from this container. When it is null, Initialize returns at once,
        /// so nothing is registered and _log, _lxiInfo and _requestService stay null.
        /// </summary>
        private IUnityContainer _container;
        /// <summary>
        /// Optional logger. It stays null when the container has no IAceLog registration, and every
        /// log call in this class checks for null first.
        /// </summary>
        private IAceLog _log = null;
        /// <summary>
        /// Gates the extra per-device diagnostic messages in DoVerifyInternal and
        /// QueueDeleteOfSameIPAddressDevices.
        /// </summary>
        private bool _verbose = false;
        private MDnsWatcher _mdnsWatcher;
        private Vxi11Watcher _vxi11Watcher;
        /// <summary>
        /// LXI description provider resolved in Initialize. Its Timeout is shared state:
        /// VerifyByLxiInformation and AddLxiInformationDevices each save it, set 3000 for one
        /// GetLxiInfo call, then put the saved value back.
        /// </summary>
        private ILxiInfo _lxiInfo;
        /// <summary>
        /// Resolved in Initialize. DoDnsLookupIfNeeded does nothing while this is null, so no host
        /// name is filled in before Initialize has run.
        /// </summary>
        private IRequestService _requestService;
        /// <summary>
        /// Construct an instance of this agent.
        /// </summary>
        /// <param name="container">For resolving HW Config per-agent, Config.IoCfg, Logging.</param>
        public IoAgentModuleTcpip(IUnityContainer container)
        {
            // Only stores the container; no registration or resolution happens until Initialize is
            // called.
            _container = container;

            // Defaults to asynchronous IO with a 10000 ms timeout before a connection is deemed
            // absent.
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000;
        }

        /// <summary>
        /// Returns the string identifier of this IO Agent.
        /// </summary>
        /// <returns>String ID of this IO Agent.</returns>
        public static string GetAgentId()
        {
            // This string is the registration name for every role the agent registers under. It is
            // also written as AgentName into every record the agent creates, and
            // CanReconstituteThis compares against it, so changing it stops stored records from
            // being reconstituted.
            return "IoAgentTcpip";
        }

        /// <summary>
        /// Returns the Tulip driver name of this IO agent, used by the Tulip Query Service.
        /// </summary>
        /// <returns>Tulip driver name of this IO Agent.</returns>
        public static string GetTulipDriverName()
        {
            // CanReconstituteThis(InterfaceDataRecord) accepts an interface record only when its
            // "Interface" value equals this string.
            return "agtlan";
        }

        /// <summary>
        /// Returns the Visa interface type displayed in the GUI for this agent.
        /// </summary>
        /// <returns>Visa interface type string for this IO agent.</returns>
        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.TCPIP);
        }

        /// <summary>
        /// Returns the default value of the EnableExport Config control for this Visa Interface Type.
        /// </summary>
        /// <returns>Default value of the EnableExport Config control for this Vaia Interface Type.</returns>
        public static bool GetEnableExportDefault()
        {
            return true;
        }

        /// <summary>
        /// Returns the default value for AutoConfigPriority for this agent.
        /// </summary>
        /// <returns></returns>
        public static int GetAutoConfigPriority()
        {
            // Exposed to callers through AutoConfigurePriority.
            return 600;
        }

        /// <summary>
        /// Gets or sets Synchronous Io Mode.
        /// </summary>
        public bool SynchronousIoMode { get; set; }

        /// <summary>
        /// Gets or sets number of milliseconds before the asynchronous IO
        /// communications times out, at which point the connection is deemed
        /// not to be present.
        /// </summary>
        public int AsynchronousIoTimeoutMilliseconds { get; set; }

        /// <summary>
        /// ID of this IoAgent Instance.
        /// </summary>
        public string AgentId
        {
            get { return GetAgentId(); }
        }

        /// <summary>
        /// This agent's Initialize method.
        /// Registers stuff, gets dependencies.
        /// </summary>
        public void Initialize()
        {
            // Without a container nothing can be registered or resolved, so the agent stays
            // uninitialized.
            if (_container == null)
            {
                return;
            }
            // Logging is optional; the rest of Initialize works without it.
            if (_container.IsRegistered<IAceLog>())
            {
                _log = _container.Resolve<IAceLog>();
            }

            // Find or Create IO service
            if (!_container.IsRegistered<IIoRegistry>())
            {
                // this should not ever happen, but....
                _container.RegisterType<IIoRegistry, IoRegistry>();
            }

            if (!_container.IsRegistered<INonconfigDataManager>())
            {
                _container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>();
            }

            // The hardware configuration is registered by name under AgentId, the same string
            // AgentName returns; discovery, auto-config and IsPresentInHw resolve it by that name.
            // Each registration in this block is skipped when one already exists, so an existing
            // registration takes precedence.
            if (!_container.IsRegistered<IConfigDll>(AgentId))
            {
                _container.RegisterType<IConfigDll, HwConfigTcpip>(AgentId, new ContainerControlledLifetimeManager());
            }

            // ContainerControlledLifetimeManager makes each watcher a container-wide singleton.
            // The Vxi11Watcher that FindAndUpdateDevices resolves is therefore the same instance
            // StartBackgroundProcessing starts and stops.
            if (!_container.IsRegistered<MDnsWatcher>())
            {
                _container.RegisterType<MDnsWatcher>(new ContainerControlledLifetimeManager());
            }

            if (!_container.IsRegistered<Vxi11Watcher>())
            {
                _container.RegisterType<Vxi11Watcher>(new ContainerControlledLifetimeManager());
            }

            if (!_container.IsRegistered<LanConnectionWatcher>())
            {
                _container.RegisterType<LanConnectionWatcher>(new ContainerControlledLifetimeManager());
            }

            if (!_container.IsRegistered<ILxiInfo>())
            {
                _container.RegisterType<ILxiInfo, LxiInfo>(new ContainerControlledLifetimeManager());
            }

            if (!_container.IsRegistered<IDeviceIoConfig>())
            {
                _container.RegisterType<IDeviceIoConfig, DeviceIoConfig>(new ContainerControlledLifetimeManager());
            }

            // Register us with IO Registry
            _container.RegisterInstance<IBasicAgent>(AgentId, this);

            // Register us as Discovery Strategy
            _container.RegisterInstance<IDiscoveryStrategySlow>(AgentId, this);

            // Register us as interface agent
            _container.RegisterInstance<IInterfaceAgent>(AgentId, this);

            // Register us as Verify Strategy
            _container.RegisterInstance<IVerifyStrategy>(AgentId, this);

            // Register us as Manual Add strategy
            _container.RegisterInstance<IManuallyAdd>(AgentId, this);

            // Register us as a discovery background service
            _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentId, this);

            // Resolved after the registrations above, so the LxiInfo default registered here is
            // used when nothing else supplied ILxiInfo. IRequestService is not registered in this
            // method and has to come from the container's existing registrations.
            _lxiInfo = _container.Resolve<ILxiInfo>();
            _requestService = _container.Resolve<IRequestService>();
        }

#         region IDiscoveryStrategySlow

        /// <summary>
        /// Collect all the instruments this class knows how to deal with. <see cref="IDiscoveryStrategySlow"/>.
        /// </summary>
        /// <param name="discoveryRoot">Instrument "closest" to the discovery.</param>
        /// <param name="model">The current Lantic model in effect.</param>
        /// <returns>A List of instruments and IO.</returns>
        public List<ModelElement> DoDiscoverySlow(ModelElement discoveryRoot, AceModelRestricted model)
        {
            // Each discovery start is logged with the root's ToString text, falling back to its
            // PersistentId when that text is empty.
            if (_log != null && discoveryRoot != null)
            {
                string displayString = discoveryRoot.ToString();
                if (string.IsNullOrEmpty(displayString))
                {
                    displayString = discoveryRoot.PersistentId;
                }
                string messageToConsole = string.Format("Begin discovery of '{0}'", displayString);
                _log.Message(messageToConsole, LogUtils.MethodName(this));
            }
            List<ModelElement> responseList = new List<ModelElement>();
            ModelDeviceTcpip mdnsDevice;

            // Device roots are handled from the device itself; any other root, such as an
            // interface or null, leads to interface-level discovery below.
            if (discoveryRoot is ModelDeviceTcpip)
            {
                mdnsDevice = discoveryRoot as ModelDeviceTcpip;
                // An mDNS entry whose protocol is the LXI service represents the instrument as a
                // whole rather than one connection, so it is expanded or withdrawn instead of
                // being returned.
                if (mdnsDevice != null && mdnsDevice.DetailsSource.Equals(ModelDeviceTcpip.DetailsSourceMdns, StringComparison.InvariantCulture) &&
                    LxiMdnsServiceType.LXI.ToString().Equals(mdnsDevice.Protocol, StringComparison.InvariantCulture))
                {
                    // A live LXI entry contributes one device per usable VISA address on its LXI
                    // page. A deleted one makes every model device sharing its IP address fail
                    // (static devices) or be deleted (other devices).
                    if (!mdnsDevice.Deleted)
                    {
                        // If the source is an MDNS instrument service, the LXI information we can get at it is likely to
                        // mention some services, which we should verify and add to discovery as devices. They may not have 
                        // mDNS entries, since some of the instruments will have mDNS but only one service; we should find 
                        // the others by identifying ourselves to them.
                        AddLxiInformationDevices(mdnsDevice, responseList);
                    }
                    else
                    {
                        // If the discovery root is an mDNS device that is going away, it might be that the LXI instrument it represents
                        // went away and it no longer has an mDNS representation, or we identified some aspect of it via Telnet or other
                        // method, and we need to propagate that change to the related representations of the device.
                        QueueDeleteOfSameIPAddressDevices(mdnsDevice, mdnsDevice.Deleted, model, responseList);                        
                    }
                    // Returning here keeps the LXI mDNS entry itself out of the result; only the
                    // devices derived from it are reported.
                    return responseList;
                }
                else if (discoveryRoot.StaticallyDefined)
                {
                    // If a static device defn has been discovered, we can filter out the common dups by only returning the
                    // statically discovered device.
                    var duplicate = model.FindElementById(discoveryRoot.PersistentId) as ModelDeviceTcpip;

                    // The model element with the root's PersistentId is the stored version of this
                    // static definition. When it is no longer equivalent to the root, a Deleted
                    // copy of that stored version is queued before the root, so the old state is
                    // retired and the new one added.
                    if (duplicate != null && !duplicate.IsEquivalent(discoveryRoot))
                    {
                        var deletedMdnsDevice = duplicate.MakeCopy() as ModelDeviceTcpip;
                        deletedMdnsDevice.Deleted = true;
                        responseList.Add(deletedMdnsDevice);
                    }
                }
                // Static definitions and all other non-LXI device roots are returned as the
                // discovered element itself.
                responseList.Add(discoveryRoot); // add the discovered device
            }
            else
            {
                // Null when the root is null or not a TCPIP interface; in that case every TCPIP
                // interface in the model is discovered.
                ModelInterfaceTcpip iface = discoveryRoot as ModelInterfaceTcpip;

                // The hardware configuration is bracketed by InitializeDll and UninitializeDll
                // around all interface work in this call.
                IConfigDll hw = _container.Resolve<IConfigDll>(AgentName);
                if (hw != null)
                {
                    hw.InitializeDll();

                    if (iface == null) // not a single interface... return all TCPIP interfaces in the matching model
                    {
                        // For example, with model interfaces TCPIP0 and TCPIP1 and no root
                        // interface, both are checked and their results appended to the same list
                        // in model order.
                        ModelElement[] allTcpip = model.GetInterfacesOfVisaType(VisaInterfaceType.TCPIP);
                        foreach (ModelElement toDiscover in allTcpip)
                        {
                            InterfaceDoDiscovery(hw, toDiscover, model, responseList);
                        }
                    }
                    else
                    {
                        InterfaceDoDiscovery(hw, iface, model, responseList);
                    }
                    hw.UninitializeDll();
                }
            }
            return responseList;
        }

        /// <summary>
        /// Appends the result of discovering one interface. When it is present, that is a copy of
        /// the interface followed by its device list from FindAndUpdateDevices. When it is absent,
        /// it is a Deleted copy of the interface and a Deleted copy of each model child. Elements
        /// that are not TCPIP interfaces add nothing.
        /// </summary>
        private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, AceModelRestricted model, List<ModelElement> list)
        {
            var iface = modelInterface as ModelInterfaceTcpip;
            if (iface != null)
            {
                // Working on a copy means discovery never changes the model's own instance.
                var copy = iface.MakeCopy() as ModelInterfaceTcpip;

                // Presence is tested on the copy, but children are later looked up from the
                // model's original interface.
                if (InterfaceIsPresent(hw, copy))
                {
                    list.Add(copy);
                    FindAndUpdateDevices(hw, list, iface, model);
                }
                else
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: {1} interface is not present.", LogUtils.MethodName(this), modelInterface));
                    }

                    // An absent interface takes its whole subtree with it, so none of its devices
                    // survives as a live entry.
                    copy.Deleted = true;

                    list.Add(copy);

                    var children = model.GetChildren(modelInterface);

                    foreach (var child in children)
                    {
                        var deletedChild = child.MakeCopy() as ModelDeviceTcpip;
                        deletedChild.Deleted = true;
                        list.Add(deletedChild);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the device list for a present interface in three steps. First, localhost devices
        /// from the device IO configuration are re-parented to this interface. Next comes an
        /// optional VXI-11 discovery request. Last, copies of the devices the model already holds
        /// under the interface are appended. Any null argument makes it add nothing.
        /// </summary>
        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, AceModelRestricted model)
        {
            if (hw == null || list == null || interfaceElement == null || model == null)
            {
                return;
            }

            var deviceIoConfig = _container.Resolve<IDeviceIoConfig>();
            if (deviceIoConfig != null)
            {
                var localhostDevices = deviceIoConfig.GetLocalhostDevices();
                if (localhostDevices != null)
                {
                    foreach (var dev in localhostDevices)
                    {
                        // The localhost devices are re-parented in place, setting both the object
                        // reference and the ParentId that is written into stored records.
                        dev.Parent = interfaceElement;
                        dev.ParentId = interfaceElement.PersistentId;
                    }

                    list.AddRange(localhostDevices);
                }
            }

            // Only interfaces that do not auto-poll ask the shared Vxi11Watcher for a discovery
            // pass here; that pass adds nothing to this list.
            if (!interfaceElement.AutoPollForDevices)
            {
                var vxi11Watcher = _container.Resolve<Vxi11Watcher>();
                if (vxi11Watcher != null)
                {
                    vxi11Watcher.DiscoverNewVxi11DevicesIfDefaultInterface(interfaceElement);
                }
            }

            // Existing children are appended as copies, so the caller never receives live model
            // objects.
            var children = model.GetChildren(interfaceElement);
            foreach (var child in children)
            {
                list.Add(child.MakeCopy());
            }
        }

        /// <summary>
        /// Statically defined interfaces count as present without asking the hardware. Otherwise
        /// the interface is present when the hardware reports any TCPIP interface with the same
        /// AgentName; the match uses AgentName and type only, not interface ids.
        /// </summary>
        private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            bool isPresent = false;
            if (modelInterface.StaticallyDefined)
            {
                return true;
            }
            // try to find a mathcing interface in the IO
            ModelInterface[] availableInterfaces = hw.GetAvailableInterfaces();
            var iface = modelInterface as ModelInterfaceTcpip;
            foreach (ModelInterface discoveredInterface in availableInterfaces)
            {
                if (modelInterface.AgentName == discoveredInterface.AgentName)
                {
                    var disc = discoveredInterface as ModelInterfaceTcpip;
                    if (disc != null && iface != null)
                    {
                        isPresent = true;
                        break;
                    }
                }
            }
            return isPresent;
        }

#endregion


#region IInterfaceAgent

        /// <summary>
        /// AgentName and AgentId return the same string; AgentName is the name used when resolving
        /// the per-agent IConfigDll.
        /// </summary>
        public string AgentName { get { return GetAgentId(); } }

        public string VisaIntfTypeString { get { return GetVisaIntfTypeString(); } }

        public bool EnableExportDefault { get { return GetEnableExportDefault(); } }

        public int AutoConfigurePriority { get { return GetAutoConfigPriority(); } }

        /// <summary>
        /// Determines whether the name-value pairs from the configuration database describe an interface of this agent.
        /// </summary>
        /// <param name="raw">The Name-value pairs from the configuration database.</param>
        /// <returns>True if this agent can reconstitute the interface.</returns>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            // An interface record is accepted when its AgentName is this agent's id and its
            // Interface value is the driver name. An empty AgentName counts as this agent. So
            // AgentName "" with Interface "agtlan" is accepted, while Interface "agtlan" with
            // another agent's name is not.
            string inttype = raw.GetString("Interface");
            string metAgentName = raw.GetString("AgentName");
            if (metAgentName == String.Empty)
            {
                metAgentName = AgentId;
            }
            bool canReconstitute = false;
            if ((metAgentName == AgentId) && (inttype == GetTulipDriverName()))
            {
                canReconstitute = true;
            }
            return canReconstitute;
        }

        /// <summary>
        /// A device record needs three things: AgentName exactly equal to this agent's id (with no
        /// empty-name fallback), RecordType equal to the TCPIP device type name or "Instrument",
        /// and an upper-cased VISA address without VISAINTFRSRC. A rejected record makes
        /// ReconstituteDevice, ConstructElement and UpdateParameters return null.
        /// </summary>
        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            string inttype = raw.GetString("RecordType");
            string metAgentName = raw.GetString("AgentName");
            string visaAddress = raw.GetString("VisaAddress").ToUpper();
            bool canReconstitute = false;

            if (metAgentName == AgentId)
            {
                if ((inttype == _handledDeviceTypeName) || (inttype == "Instrument"))
                {
                    if (!visaAddress.Contains("VISAINTFRSRC"))
                    {
                        canReconstitute = true;
                    }
                }
            }

            return canReconstitute;
        }

        /// <summary>
        /// Reconstructs the specified interface from the raw data.
        /// </summary>
        /// <param name="raw">Name-value pairs for the ModelInterface</param>
        /// <returns>The reconstituted ModelInterface.</returns>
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

            // The constructor's AutoPollForDevices and AutoDiscoverDevices values are saved before
            // the common properties overwrite them.
            var modelInterface = new ModelInterfaceTcpip();
            var saveAP = modelInterface.AutoPollForDevices;
            var saveAD = modelInterface.AutoDiscoverDevices;
            ExtractCommonInterfacePropertiesFromNVPairs(raw, modelInterface);
            // The saved defaults are restored when the record has no AutoPollForDevices entry or
            // has a VISAAutoConfigDriver entry; only other records keep the extracted flags.
            if (!raw.Properties.ContainsKey("AutoPollForDevices") || raw.Properties.ContainsKey("VISAAutoConfigDriver"))
            {
                modelInterface.AutoDiscoverDevices = saveAD;
                modelInterface.AutoPollForDevices = saveAP;
            }

            modelInterface.ConnectTimeoutMs = raw.GetInt("ConnectTimeoutMs");
            modelInterface.LanDelta = raw.GetInt("lan_delta");
            // LanDeltaMs falls back to lan_delta times 1000. For example, a record with lan_delta
            // 5 and no LanDeltaMs gives 5000.
            modelInterface.LanDeltaMs = raw.GetInt("LanDeltaMs", modelInterface.LanDelta * 1000);
            modelInterface.SiclInfinity = raw.GetInt("sicl_infinity");
            modelInterface.LanProtocol = raw.GetString("lanProtocol");
            modelInterface.BusAddress = raw.GetInt("BusAddr");
            modelInterface.LogErrors = raw.GetBool("log_errors");
            modelInterface.Sigio = raw.GetInt("sigio");
            modelInterface.Slot = raw.GetInt("Slot");
            modelInterface.TcpPortmapRequest = raw.GetBool("TcpPortmapRequest");

            // Cleared after all assignments so a freshly reconstituted interface is reported as
            // unmodified.
            modelInterface.Dirty = false;
            return modelInterface;
        }

        /// <summary>
        /// Supports two record layouts. When Prefix is non-empty, host and protocol fields come
        /// from the VisaAddress and the host and identification entries. Otherwise they are read
        /// back from the Tcpip* keys that CreateDeviceRepresentation writes.
        /// </summary>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            if (!CanReconstituteThis(raw))
            {
                return null;
            }
            var deviceTcpip = new ModelDeviceTcpip();

            ExtractCommonDevicePropertiesFromNVPairs(raw, deviceTcpip);

            string prefix = raw.GetString("Prefix");
            if (prefix != String.Empty)
            {
                deviceTcpip.HostName = raw.GetString("HostName");
                deviceTcpip.IpAddressString = raw.GetString("IPAddress");
                var autoIdentType = raw.GetString("IdnIdentificationType");
                // Auto-identification stays on only when the record names no identification type
                // or names "idn" in any case; any other type turns it off.
                if (deviceTcpip.AutoIdentify && !string.IsNullOrEmpty(autoIdentType) && !autoIdentType.Equals("idn", StringComparison.InvariantCultureIgnoreCase))
                {
                    deviceTcpip.AutoIdentify = false;
                }
                // Parsed once and used for the host fallback, the resource class and the
                // protocol-specific parameter.
                VisaInfo info = new VisaInfo(raw.GetString("VisaAddress"), _log);
                var hostName = raw.GetString("TcpipHostName");
                var ipAddressString = raw.GetString("TcpipIpAddressString");
                // The host is taken from the first VISA parameter only when both the TcpipHostName
                // and TcpipIpAddressString entries are empty. A leading digit makes it the IP
                // address and anything else the host name, so "myscope" becomes HostName.
                if (string.IsNullOrEmpty(hostName) && string.IsNullOrEmpty(ipAddressString))
                {
                    var address = info.GetStringParam(0);

                    char[] addrRange = address.ToCharArray();
                    var c = addrRange[0];
                    var isDig = Char.IsDigit(c);
                    if (isDig)
                    {
                        deviceTcpip.IpAddressString = address;
                    }
                    else
                    {
                        deviceTcpip.HostName = address;
                    }
                }
                // Socket resources take the port from the second parameter and leave the remote
                // name unset.
                if (info.ResourceClass == VisaResourceClass.SOCKET)
                {
                    deviceTcpip.Protocol = LxiMdnsServiceType.Socket.ToString();
                    deviceTcpip.Port = info.GetNumericParam(1);
                }
                else
                {
                    // Other addresses use the second parameter, empty when absent. It selects
                    // HiSLIP when it contains "hislip" in any case, and VXI-11 otherwise.
                    string extra = info.GetStringParam(1, string.Empty);
                    if (extra.ToLower().Contains("hislip"))
                    {
                        string remote = extra;
                        // Default port used whenever the parameter carries no usable port part.
                        int port = 4880;
                        int commaPos = extra.IndexOf(",");
                        // A port is split off only when the comma is not the first character and
                        // at least two characters follow it. "hislip0,4881" gives remote hislip0
                        // and port 4881, and "hislip0" gives port 4880. "hislip0,9" keeps the
                        // whole text as the remote name with port 4880, and a non-numeric tail
                        // also yields 4880.
                        if (commaPos > 0 && extra.Length > commaPos + 2)
                        {
                            remote = extra.Substring(0, commaPos);
                            bool parsed = int.TryParse(extra.Substring(commaPos + 1), out port);
                            if (!parsed)
                            {
                                port = 4880;
                            }
                        }
                        deviceTcpip.Protocol = LxiMdnsServiceType.HiSlip.ToString();
                        deviceTcpip.Port = port;
                        deviceTcpip.RemoteName = remote;
                    }
                    else
                    {
                        // Everything else is treated as VXI-11, with the parameter, possibly
                        // empty, as the remote name.
                        deviceTcpip.Protocol = LxiMdnsServiceType.VXI11.ToString();
                        deviceTcpip.RemoteName = extra;
                    }
                }
            }
            else
            {

                // These keys mirror the ones CreateDeviceRepresentation writes, so a record it
                // produced is read back through this branch when Prefix is empty.
                deviceTcpip.HostName = raw.GetString("TcpipHostName");
                deviceTcpip.IpAddressString = raw.GetString("TcpipIpAddressString");
                deviceTcpip.AdapterIndex = raw.GetInt("TcpipAdapterIndex");
                deviceTcpip.DetailsSource = raw.GetString("TcpipDetailsSource");
                deviceTcpip.Protocol = raw.GetString("TcpipProtocol");
                deviceTcpip.Port = raw.GetInt("TcpipPort");
                deviceTcpip.RemoteName = raw.GetString("TcpipRemoteName");
            }

            return deviceTcpip;
        }
        
        /// <summary>
        /// Writes the common interface properties, then AgentName and VisaIntfType, then the
        /// TCPIP-specific keys that ReconstituteInterface reads back. Numbers and booleans are
        /// stored as their ToString text, for example "True" for LogErrors.
        /// </summary>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }
            // The record is constructed with the interface's PersistentId.
            InterfaceDataRecord ndr = new InterfaceDataRecord(intfc.PersistentId);

            // common properties.
            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, ndr);
                ndr.AddProperty("AgentName", AgentId);

                ndr.AddProperty("VisaIntfType", VisaIntfTypeString);
            }

            // now properties specific to this IO
            var tcpip = intfc as ModelInterfaceTcpip;
            if (tcpip != null)
            {
                ndr.AddProperty("ConnectTimeoutMs", tcpip.ConnectTimeoutMs.ToString());
                ndr.AddProperty("lan_delta", tcpip.LanDelta.ToString());
                ndr.AddProperty("LanDeltaMs", tcpip.LanDeltaMs.ToString());
                ndr.AddProperty("sicl_infinity", tcpip.SiclInfinity.ToString());
                ndr.AddProperty("lanProtocol", tcpip.LanProtocol);
                ndr.AddProperty("BusAddr", tcpip.BusAddress.ToString());
                ndr.AddProperty("log_errors", tcpip.LogErrors.ToString());
                ndr.AddProperty("sigio", tcpip.Sigio.ToString());
                ndr.AddProperty("Slot",tcpip.Slot.ToString());
                ndr.AddProperty("TcpPortmapRequest", tcpip.TcpPortmapRequest.ToString());
            }
            return ndr;
        }

        /// <summary>
        /// Builds the name-value record for a device. Only a ModelDeviceTcpip gets properties; any
        /// other device returns a record created from its ParentId with nothing added. The Tcpip*
        /// keys match those read by the no-Prefix branch of ReconstituteDevice.
        /// </summary>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }
            DeviceDataRecord ndr = new DeviceDataRecord(device.ParentId);

            if (device is ModelDeviceTcpip)
            {
                AddCommonDevicePropertiesAsNVPairs(device, ndr);
                ndr.AddProperty("AgentName", AgentId);
                var dev = device as ModelDeviceTcpip;

                if (dev != null)
                {
                    ndr.AddProperty("TcpipAdapterIndex", dev.AdapterIndex.ToString());
                    ndr.AddProperty("TcpipIpAddressString", dev.IpAddressString);
                    ndr.AddProperty("TcpipHostName", dev.HostName);
                    ndr.AddProperty("TcpipDetailsSource", dev.DetailsSource);
                    ndr.AddProperty("TcpipProtocol", dev.Protocol);
                    ndr.AddProperty("TcpipPort", dev.Port.ToString());
                    ndr.AddProperty("TcpipRemoteName", dev.RemoteName);
                }
            }

            return ndr;
        }

        /// <summary>
        /// Returns all unconfigured TCPIP interfaces.
        /// </summary>
        /// <param name="model">model to search.</param>
        /// <returns>all unconfigured interfaces.</returns>
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            // Each hardware interface with no equivalent in the model gets the default ids via
            // ConfigureInterface and is returned; the count and each interface are logged.
            var interfaces = new List<ModelInterface>();
            var interconfigs = GetUnconfiguredInterfaces(model);
            foreach (ModelInterface ic in interconfigs)
            {
                ConfigureInterface(ic, "lan");
                interfaces.Add(ic);
            }

            if (_log != null)
            {
                _log.Message(string.Format("{0}: returned count = {1}", LogUtils.MethodName(this), interfaces.Count));
            }
            if (interfaces.Count > 0)
            {
                foreach (ModelInterface ic in interfaces)
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0}: interface {1}", LogUtils.MethodName(this), ic));
                    }
                }
            }
            return interfaces.ToArray();
        }

        /// <summary>
        /// Applies fixed defaults (logical unit 30, VISA id TCPIP0 and the given SICL id) and marks
        /// the interface Dirty so it is treated as changed.
        /// </summary>
        private void ConfigureInterface(ModelInterface unconfiguredInterface, string startingSiclId)
        {
            unconfiguredInterface.Dirty = true;
            unconfiguredInterface.LogicalUnit = "30";
            unconfiguredInterface.VisaInterfaceId = "TCPIP0";
            unconfiguredInterface.SiclInterfaceId = startingSiclId;
        }

        /// <summary>
        /// Returns an empty array when the hardware configuration or the model is missing.
        /// Otherwise it returns the available hardware interfaces for which
        /// model.FindEquivalentElement finds nothing.
        /// </summary>
        private ModelInterface[] GetUnconfiguredInterfaces(AceModelRestricted model)
        {
            ModelInterface[] retvals = new ModelInterface[0];
            var hwConfig = _container.Resolve<IConfigDll>(AgentName);
            if (hwConfig != null && model != null)
            {
                hwConfig.InitializeDll();
                ModelInterface[] available = hwConfig.GetAvailableInterfaces();
                retvals = available.Where(i => model.FindEquivalentElement(i) == null).ToArray();
                hwConfig.UninitializeDll();
            }
            return retvals;
        }

#endregion


#region IVerifyStrategy

        /// <summary>
        /// Verifies our model element exists on it's mapped interface. <see cref="IVerifyStrategy"/>.
        /// Will be called by the IoRegistry/IoService for ModelElements in the Lantic model for which
        /// this class is registered as the interface agent.
        /// </summary>
        /// <param name="element"><see cref="IVerifyStrategy"/> model Element to verify against the model.</param>
        /// <param name="model">Model to verify against.</param>
        /// <returns>Verified element. Expected to _always_ be non-null.</returns>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            // Times the real verification and logs any that takes more than one second; the result
            // is passed through unchanged.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            ModelElement result = DoVerifyInternal(element, model);
            sw.Stop();
            if (_log != null)
            {
                if (sw.ElapsedMilliseconds > 1000)
                {
                    _log.Message(string.Format("{0}: Verify for {1} took {2} mSec!!!", LogUtils.MethodName(this), element.ToString(), sw.ElapsedMilliseconds));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a copy of the element with Verified set and Failed, FailedReason and identity
        /// fields updated; the model's own element is not modified. Devices are verified by the
        /// method their DetailsSource names, then get DNS, merging and a network check. TCPIP
        /// interfaces always pass and anything else fails. A null element returns null.
        /// </summary>
        private ModelElement DoVerifyInternal(ModelElement element, AceModelRestricted model)
        {
            if (element == null)
            {
                return null;
            }

            // MakeCopy sets Verified on the copy, so every returned element is marked verified
            // whether or not it failed.
            ModelElement copy = MakeCopy(element);

            if (copy is ModelDeviceTcpip) // verify LAN device
            {
                // Deleted is taken explicitly from the original, so a delete request always
                // reaches the result. A deleted device is reported as failed without any network
                // traffic.
                copy.Deleted = element.Deleted; // we copy to preserve IsEquivalent, but toplevel delete always passed through
                if (copy.Deleted)
                {
                    // deleted devices are automatically failures
                    copy.Failed = true;
                    return copy;
                }
                var device = copy as ModelDeviceTcpip;
                // A copy may lack the parent reference; it is restored from ParentId so the
                // interface is reachable from the result.
                if (device.Parent == null && device.ParentId.Length > 0)
                {
                    device.Parent = model.FindElementById(device.ParentId);
                }
                DetailsSourceEnum discoveredVia;
                // DetailsSource is parsed case-insensitively; a null or unrecognized value falls
                // back to None, which tries LXI first and then *IDN?.
                if (!Enum.TryParse<DetailsSourceEnum>(device.DetailsSource, true, out discoveredVia))
                {
                    discoveredVia = DetailsSourceEnum.None;
                }
                switch (discoveredVia)
                {
                    // Devices found from an LXI page are checked against a fresh read of that
                    // page.
                    case DetailsSourceEnum.LxiXml:
                        VerifyByLxiInformation(copy, device, _lxiInfo);
                        break;
                    case DetailsSourceEnum.WebTitle:
                        copy.Failed = true; // Discovery of this type never got implemented.
                        break;
                    case DetailsSourceEnum.SocketIdn:
                        // When no other verified, non-failed model device sits at the same LAN
                        // location, the device is identified by a socket *IDN? query. When one
                        // exists, identity counts as known and only presence is checked, which
                        // needs AutoIdentify. Without AutoIdentify the device fails with a hint to
                        // allow the query.
                        ModelElement equivDevice = FindLanLocationEquivalentVerifiedElement(copy, model);
                        if (equivDevice == null)
                        {
                            VerifyBySocketIdn(copy, device);
                        }
                        else if (device.AutoIdentify)
                        {
                            if (IsPresentInHw(device))
                            {
                                copy.Failed = false;
                                copy.FailedReason = string.Empty;
                            }
                            else
                            {
                                copy.Failed = true;
                                copy.FailedReason = "This device is not present.";
                            }
                        }
                        else
                        {
                            copy.Failed = true;
                            copy.FailedReason = "Unable to determine device identity. Try allowing *IDN query.";
                        }
                        break;
                    case DetailsSourceEnum.VisaNameIdn:
                        // Same decision as SocketIdn, but identification goes through the device's
                        // VISA name; the third argument to PerformIdnQuery is true only for Socket
                        // protocol devices.
                        var equiv = FindLanLocationEquivalentVerifiedElement(copy, model);
                        if ((equiv == null) && device.AutoIdentify)
                        {
                            // The query result is applied to a fresh copy of the original. The
                            // parent restored above lives on the earlier copy and is carried over
                            // after the switch.
                            copy = MakeCopy(element);
                            bool forceUseVisa = device.Protocol.Equals(LxiMdnsServiceType.Socket.ToString());
                            DeviceIdentifyingData deviceData = new DeviceIdentifyingData();
                            PerformIdnQuery(device.VisaName, deviceData, forceUseVisa);
                            ExtractIdentityInformation(copy, deviceData);
                        }
                        else if ((equiv != null) && device.AutoIdentify)
                        {
                            if (IsPresentInHw(device))
                            {
                                copy.Failed = false;
                                copy.FailedReason = string.Empty;
                            }
                            else
                            {
                                copy.Failed = true;
                                copy.FailedReason = "This device is not present.";
                            }
                        }
                        else
                        {
                            copy.Failed = true;
                            copy.FailedReason = "Unable to determine device identity. Try allowing *IDN query.";
                        }
                        break;
                    case DetailsSourceEnum.None:
                        // Elements without a recorded source are tried against the LXI page first;
                        // success also records LxiXml as their source.
                        if (VerifyByLxiInformation(copy, device, _lxiInfo)) // may have come in from RDP - try to verify by LXI
                        {
                            ((ModelDeviceTcpip)copy).DetailsSource = ModelDeviceTcpip.DetailsSourceLxiXml;
                        }
                        else if (device.AutoIdentify) // if from RDP, it likely allows queries
                        {
                            // A fresh copy discards the Failed state and reason the unsuccessful
                            // LXI attempt left behind before the *IDN? result is applied.
                            copy = MakeCopy(element);
                            bool forceUseVisa = device.Protocol.Equals(LxiMdnsServiceType.Socket.ToString());

                            // identify via VISA NAME and Visa IDN
                            DeviceIdentifyingData deviceData = new DeviceIdentifyingData();
                            PerformIdnQuery(device.VisaName, deviceData, forceUseVisa);
                            ExtractIdentityInformation(copy, deviceData);
                            // A failed query leaves DetailsSource unchanged, so the next verify of
                            // this device starts from None again.
                            if (copy.Failed)
                            {
                                break;
                            }
                            ((ModelDeviceTcpip)copy).DetailsSource = ModelDeviceTcpip.DetailsSourceVisaNameIdn;
                        }
                        else
                        {
                            copy.Failed = true; // no LXI info and no ability to query
                            copy.FailedReason = "Unable to determine device identity. Try allowing *IDN query.";
                        }
                        break;
                    // The copy keeps whatever Failed state and reason the original carried.
                    case DetailsSourceEnum.mDNS:
                        // MDNS device service's details are LXI information, and the MDnsWatcher has already
                        // verified these devices that it adds to the model.
                        break;
                    // Reached by any parsed value not listed above, including a numeric string
                    // that Enum.TryParse accepts without it naming a member.
                    default:
                        copy.Failed = true;
                        copy.FailedReason = "Unrecognized discovery type.";
                        break;
                }
                // When a case replaced copy with a fresh object, the earlier parent is carried
                // over and device is re-pointed, so the checks and logging below see the final
                // result.
                if (copy != device)
                {
                    copy.Parent = device.Parent;
                    device = (ModelDeviceTcpip)copy;
                }
                // Reverse DNS is attempted only for devices that verified successfully.
                if (!copy.Failed)
                {
                    DoDnsLookupIfNeeded(copy);
                }
                // Runs even for failed devices, because an mDNS-verified device at the same LAN
                // location can supply the identity and clear the failure.
                PropagateStaticAndMdnsData(copy, model);

                // Checked after merging, so a failure cleared by an mDNS device is set again when
                // no network interface is up.
                if (!device.Failed && !NetworkInterface.GetIsNetworkAvailable())
                {
                    device.Failed = true;
                    device.FailedReason = "No LAN access is available.";
                }
                if (_log != null)
                {
                    if (_verbose)
                    {
                        _log.Message(string.Format("On exit: {0} {1} model {2}, PID {3} for {4}",
                            device.MDNSVerified ? "MDNSVerfied" : string.Empty, device.Failed ? "Failed" : string.Empty,
                            device.ModelNumber, device.PersistentId, device.VisaName), LogUtils.MethodName(this)
                            );
                    }
                    if (device.Failed)
                    {
                        _log.Message(string.Format("{0} Verify Failed: {1}", device.VisaName, device.FailedReason));
                    }
                }
            }
            else if (copy is ModelInterfaceTcpip) // verify LAN interface
            {
                // LAN interfaces always verify successfully.
                copy.Failed = false;
                // Any interface other than TCPIP0, compared case-insensitively, is marked
                // exported. For example, TCPIP1 becomes exported while tcpip0 is left as it was.
                if (!copy.VisaName.Equals("TCPIP0", StringComparison.InvariantCultureIgnoreCase))
                {
                    (copy as ModelInterfaceTcpip).Exported = true; // non-default interfaces get exported by default. The ones we know are on the network were configured in the first place.
                }
            }
            else // we don't handle anything else.. should never happen
            {
                // Returned with Verified set, like every other copy.
                copy.Failed = true;
                copy.FailedReason = "Unrecognized device or interface type";
            }
            return copy;
        }

        /// <summary>
        /// Items in our discovery don't include all the pieces we need to decide which model element is the right one.
        /// some of the properties are constant between the Mdns and Static versions (Visa address) and others need to be
        /// copied over from apropriate sources (Make, Model, etc)
        /// </summary>
        /// <param name="elementCopy"></param>
        /// <param name="model"></param>
        private void PropagateStaticAndMdnsData(ModelElement elementCopy, AceModelRestricted model)
        {
            // Called with TCPIP device copies. Every model TCPIP device at an equivalent LAN
            // location is visited in model order, and a later match overwrites what an earlier one
            // copied.
            var deviceCopy = elementCopy as ModelDeviceTcpip;
            IEnumerable<ModelElement> possibleMatches = from d in model.GetDevices()
                                                        where (d is ModelDeviceTcpip && ((ModelDeviceTcpip)d).IsEquivalentLanLocation(deviceCopy))
                                                        select d;

            List<ModelDeviceTcpip> devices = (from d in possibleMatches select d as ModelDeviceTcpip).ToList<ModelDeviceTcpip>( );
            foreach (ModelDeviceTcpip device in devices)
            {
                // A different statically defined device equivalent to this copy passes on the
                // user's settings: the static flag, auto-identify and favorite connection.
                if (device.StaticallyDefined && device.PersistentId != deviceCopy.PersistentId && device.IsEquivalent(deviceCopy))
                {
                    // copy relative info from the target to the copy
                    deviceCopy.StaticallyDefined = device.StaticallyDefined;
                    deviceCopy.AutoIdentify = device.AutoIdentify;
                    deviceCopy.FavoriteConnection = device.FavoriteConnection;
           
                }
                 // An mDNS-verified device at the same location is the authority on identity.
                 // Manufacturer, model, serial number and DetailsSource are copied from it even
                 // when the copy's own verification succeeded.
                 if ( device.MDNSVerified )
                {
                    deviceCopy.Manufacturer = device.Manufacturer;
                    deviceCopy.ModelNumber = device.ModelNumber;
                    deviceCopy.SerialNumber = device.SerialNumber;
                    deviceCopy.DetailsSource = device.DetailsSource;
                    // Its success overrides a failure of the copy, but its failure never overrides
                    // a success of the copy.
                    if ( deviceCopy.Failed && !device.Failed )
                    {
                        deviceCopy.Failed = device.Failed;
                        deviceCopy.FailedReason = device.FailedReason;
                    }
                    // A static copy becomes mDNS verified only when fully equivalent to the mDNS
                    // device, not merely at the same location.
                    if ( deviceCopy.StaticallyDefined && deviceCopy.IsEquivalent( device ) )
                    {
                        deviceCopy.MDNSVerified = device.MDNSVerified;
                    }
                }
            }
        }

        /// <summary>
        /// Every verify result is produced through this helper, which is why results always carry
        /// Verified = true.
        /// </summary>
        private static ModelElement MakeCopy(ModelElement element)
        {
            var copy = element.MakeCopy();
            copy.Verified = true;
            return copy;
        }

#endregion

#region IManuallyAdd

        /// <summary>
        /// These two names are the prefixes that GetManualAddParameters and ConstructElement test
        /// with StartsWith.
        /// </summary>
        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            return new List<string>() {"LAN instrument", "LAN interface"};
        }

        /// <summary>
        /// Returns an Arg map of parameters that are the "default" parameter sets for the specified device.
        /// </summary>
        /// <param name="deviceName">Name of a device that is paired with one returned by the GetValidDeviceNames API method.</param>
        /// <param name="model">The current model.</param>
        /// <returns>ArgMap representation of the PersistentElement entity associated with the deviceName.</returns>
        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            // Builds a default element for the requested kind and returns it as an ArgMap through
            // the same records used for persistence; an unrecognized name returns an empty ArgMap.
            ModelElement deflt = null;
            ModelDeviceTcpip dev = null;
            ModelInterfaceTcpip iface = null;

            if (deviceName.StartsWith("LAN instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                // New instruments hang under the model's TCPIP0 interface, or under a new, unsaved
                // TCPIP0 interface when the model has none.
                iface = model.FindElementByVisaName("TCPIP0") as ModelInterfaceTcpip;
                if (iface == null)
                {
                    iface = new ModelInterfaceTcpip();
                    iface.VisaInterfaceId = "TCPIP0";
                }
                // Instrument defaults are VXI-11 to remote name inst0 with an empty host,
                // auto-identify and favorite on, and statically defined.
                dev = new ModelDeviceTcpip();
                dev.Parent = iface;
                dev.ParentId = iface.PersistentId;
                dev.HostName = string.Empty;
                dev.Protocol = LxiMdnsServiceType.VXI11.ToString(); // that's the default for GPIB on LAN
                dev.RemoteName = "inst0";
                dev.AutoIdentify = true;
                dev.FavoriteConnection = true;
                deflt = dev;
                deflt.StaticallyDefined = true;
            }
            else if (deviceName.StartsWith("LAN interface", StringComparison.InvariantCultureIgnoreCase))
            {
                // start the attributes out at the default
                iface = new ModelInterfaceTcpip();

                // enumerate the existing interfaces
                var interfaceElements = model.GetInterfaces();
                // Only interfaces registered under this agent's id take part in choosing the new
                // ids.
                var interfaces = (from i in interfaceElements
                                  where i.AgentName.Equals(AgentId)
                                  select i as ModelInterfaceTcpip).ToList();

                // attributes seeded from the Default interface - we have to figure out whether to repeat them, or
                // whether to attempt to increment familiar patterns. Increment patterns if we can.
                int count = 1;
                string intfcStart = "TCPIP";
                string siclStart = "lan";
                string generatedIntfcName = string.Empty;
                string generatedSiclName = string.Empty;
                // increment the iface name
                var anotherPass = true;
                // Finds the smallest n from 1 for which neither TCPIP{n} nor lan{n} is taken. The
                // scan restarts after each clash, so interface order doesn't matter. For example,
                // existing TCPIP0/lan0 and TCPIP1/lan1 give TCPIP2 and lan2.
                while (anotherPass)
                {
                    anotherPass = false;
                    generatedIntfcName = string.Format("{0}{1}", intfcStart, count);
                    generatedSiclName = string.Format("{0}{1}", siclStart, count);
                    foreach (var i in interfaces)
                    {
                        if (i.VisaInterfaceId.Equals(generatedIntfcName) || i.SiclInterfaceId.Equals(generatedSiclName))
                        {
                            anotherPass = true;
                            count++;
                            break;
                        }
                    }
                }
                // The logical unit starts at 30 and moves past every value already in use, so
                // existing 30 and 31 give 32.
                int logunit = 30;
                anotherPass = true;
                while (anotherPass)
                {
                    anotherPass = false;
                    foreach (var i in interfaces)
                    {
                        if (i.LogicalUnit.Equals(logunit.ToString()))
                        {
                            anotherPass = true;
                            logunit++;
                            break;
                        }
                    }
                }

                iface.VisaInterfaceId = generatedIntfcName;
                iface.SiclInterfaceId = generatedSiclName;
                iface.LogicalUnit = logunit.ToString();

                deflt = iface;
                deflt.StaticallyDefined = true;
            }

            // deflt is null only for names matching neither prefix.
            if (deflt != null)
            {
                return GetElementRepresentation(deflt);
            }
            return new ArgMap();
        }

        /// <summary>
        /// Dispatches on the name. The two manual-add prefixes build an instrument or an interface,
        /// a name containing "::" is treated as a device address, and anything else as an
        /// interface. Parameters must pass CanReconstituteThis (a device needs AgentName equal to
        /// this agent's id, which GetManualAddParameters output already carries); otherwise the
        /// result is null.
        /// </summary>
        public ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model)
        {
            ModelElement element = null;

            // The PersistentId entry from the parameters seeds the record for either kind.
            var props = ApiDataRepresentation.ArgMapToPropertyDictionary(parameters);
            string persistentId = props["PersistentId"];

            if (name.StartsWith("LAN instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                var deviceRecord = new DeviceDataRecord(persistentId);
                deviceRecord.Properties = props;
                element = ReconstituteDevice(deviceRecord);
            }
            else if (name.StartsWith("LAN interface", StringComparison.InvariantCultureIgnoreCase))
            {
                var interfaceRecord = new InterfaceDataRecord(persistentId);
                interfaceRecord.Properties = props;
                element = ReconstituteInterface(interfaceRecord);
            }
            else if (name.Contains("::")) 
            {
                DeviceDataRecord deviceRecord = new DeviceDataRecord(persistentId);
                deviceRecord.Properties = props;
                element = ReconstituteDevice(deviceRecord);
            }
            else // an override of the hw setup data in the metadata
            {
                // interfaces
                var interfaceRecord = new InterfaceDataRecord(persistentId);
                interfaceRecord.Properties = props;
                element = ReconstituteInterface(interfaceRecord);
            }

            // Reconstituted elements only know their ParentId, so the parent reference is looked
            // up in the model when one is named.
            if (element != null && element.Parent == null && element.ParentId.Length > 0)
            {
                element.Parent = model.FindElementById(element.ParentId);
            }
            return element;
        }

#endregion

#region IEditModel
        /// <summary>
        /// Lists statically defined TCPIP devices and all TCPIP interfaces as "LAN instrument
        /// &lt;VisaName&gt;" and "LAN interface &lt;VisaName&gt;", the strings
        /// GetEditableParameters later takes apart.
        /// </summary>
        public List<String> GetManuallyEditableDevices(AceModelRestricted model)
        {
            List<string> manualEdit = new List<string>();

            // DEVICES
            List<string> modelDevices = (from e in model.GetDevices()
                                   where e is ModelDeviceTcpip && e.StaticallyDefined
                                   select string.Format("{0} {1}", "LAN instrument", e.VisaName)).ToList();

            manualEdit.AddRange(modelDevices);

            List<string> interfaceElements = (from e in model.GetInterfaces()
                                              where (e is ModelInterfaceTcpip)
                                              select string.Format("{0} {1}", "LAN interface", e.VisaName)).ToList();
            manualEdit.AddRange(interfaceElements);

            return manualEdit;
        }

        /// <summary>
        /// Turns an edit name from GetManuallyEditableDevices back into parameters. An unknown
        /// prefix, or a VISA name not found in the model, gives an empty ArgMap.
        /// </summary>
        public ArgMap GetEditableParameters(string editName, AceModelRestricted model)
        {
            ArgMap args = new ArgMap();

            if (editName.StartsWith("LAN instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                // The prefix is removed and the rest trimmed, leaving the VISA name. For example,
                // "LAN instrument TCPIP0::myscope::inst0::INSTR" looks up
                // "TCPIP0::myscope::inst0::INSTR".
                string visaName = editName.Replace("LAN instrument", string.Empty).Trim();
                var modelElement = model.FindElementByVisaName(visaName);
                if (modelElement == null)
                {
                    return args;
                }
                args = GetElementRepresentation(modelElement);
            }
            else if (editName.StartsWith("LAN interface", StringComparison.InvariantCultureIgnoreCase))
            {
                string visaName = editName.Replace("LAN interface", string.Empty).Trim();
                var intf = model.FindElementByVisaName(visaName) as ModelInterfaceTcpip;
                if (intf == null)
                {
                    return args;
                }
                // Interfaces whose RequiredParentInterfaceId equals this interface's VISA id are
                // its dependents. The list is stored on the model's interface object itself before
                // the parameters are built.
                var tcpipInterfaces = (from d in model.GetInterfaces()
                                 where (d as ModelInterface).RequiredParentInterfaceId == intf.VisaInterfaceId
                                 select d.VisaName).ToList();

                intf.HasDependents = tcpipInterfaces.Count > 0;
                intf.Dependents = tcpipInterfaces;
                args = ApiRepresentationLan.MakeInterfaceParameters(this, intf);
            }



            return args;
        }


        #region updateModel

        /// <summary>
        /// Rebuilds the element from the edited parameters, choosing the device or interface path
        /// by the type of the element being edited. The same CanReconstituteThis checks apply, so a
        /// rejected record yields null.
        /// </summary>
        public ModelElement UpdateParameters(ModelElement editableElement, ArgMap parameters)
        {
            ModelElement element = null;

            var props = ApiDataRepresentation.ArgMapToPropertyDictionary(parameters);
            string persistentId = props["PersistentId"];


            // clone start of ConstructElement with switch to device/interface
            if (editableElement is ModelDevice)
            {
                DeviceDataRecord deviceRecord = new DeviceDataRecord(persistentId);
                deviceRecord.Properties = props;
                element = ReconstituteDevice(deviceRecord);
            }
            else
            {
                var interfaceRecord = new InterfaceDataRecord(persistentId);
                interfaceRecord.Properties = props;
                element = ReconstituteInterface(interfaceRecord);
            }
            return element;
        }

        #endregion
       
        /// <summary>
        /// Delete the element associated with the id parameter, and any of its dependents whose properties are derived from that element.
        /// If the specified device was an mDNS result, the new deleted device should be a static device version, and there should be copies
        /// of the mDNS device for each available interface.
        /// </summary>
        /// <param name="id">The CPersistent Id of the instrument or interface to "delete".</param>
        /// <param name="model">Model to params to.</param>
        /// <returns>The list of objects to persist to the dataservice.</returns>
        public List<ModelElement> DeleteDevice(string id, AceModelRestricted model)
        {
            // Starts from the default delete result. When its first element is an mDNS device, a
            // fresh copy of its details is appended with StaticallyDefined, AutoIdentify, Deleted
            // and FavoriteConnection all false.
            List<ModelElement> elements = DefaultDeleteAction.DefaultDeleteDevice(id, model);
            if (elements.Count > 0)
            {
                var mdnsDevice = elements[0] as ModelDeviceTcpip;
                if (mdnsDevice != null && mdnsDevice.DetailsSource.Equals(ModelDeviceTcpip.DetailsSourceMdns, StringComparison.InvariantCulture))
                {
                    var staticDevice = mdnsDevice.CopyDetailsToNewDevice() as ModelDeviceTcpip;
                    staticDevice.StaticallyDefined = false;
                    staticDevice.AutoIdentify = false;
                    staticDevice.Deleted = false;
                    staticDevice.FavoriteConnection = false;
                    elements.Add(staticDevice);
                }
            }
            return elements;
        }

        #endregion

        /// <summary>
        /// Perform a background task of monitoring LAN devices that come and go.
        /// </summary>
        /// <param name="token">Cancellation token.</param>
        public void StartBackgroundProcessing(CancellationToken token)
        {
            // Returns immediately; the watchers run on a separate task that lives until the token
            // is cancelled.
            if (_log != null)
            {
                _log.Message(string.Format("{0}: Starting background process.", LogUtils.MethodName(this)));
            }

            // Because the token is also passed to StartNew, the body never runs if cancellation
            // was requested before the task started.
            Task.Factory.StartNew(() =>
            {
                MDnsWatcher mdnsWatcher = null;
                Vxi11Watcher vxi11Watcher = null;
                LanConnectionWatcher netConnWatcher = null;

                // Each watcher is resolved and started in its own try, so one failure doesn't stop
                // the others from starting. Any exception, whether from resolving or starting, is
                // logged as a resolution failure.
                try
                {
                    mdnsWatcher = _container.Resolve<MDnsWatcher>();
                    if (mdnsWatcher != null)
                    {
                        mdnsWatcher.SetRequestService(_container.Resolve<IRequestService>());
                        mdnsWatcher.StartMonitoringMdnsEvents();
                    }
                }
                catch
                {
                    if (_log != null)
                    {
                        _log.Error("Could not resolve MDnsWatcher", LogUtils.MethodName(this));
                    }
                }

                try
                {
                    vxi11Watcher = _container.Resolve<Vxi11Watcher>();
                    var cfg = _container.Resolve<IAppConfig>();
                    // The VXI-11 polling interval comes from the application configuration.
                    var interval = cfg.TimedDiscoveryTcpipVxi11Ms;
                    if (vxi11Watcher != null)
                    {
                        vxi11Watcher.StartMonitoringVxi11(interval);
                    }
                }
                catch
                {
                    if (_log != null)
                    {
                        _log.Error("Could not resolve Vxi11Watcher", LogUtils.MethodName(this));
                    }
                }

                try
                {
                    netConnWatcher = _container.Resolve<LanConnectionWatcher>();
                    if (netConnWatcher != null)
                    {
                        netConnWatcher.StartMonitor();
                    }
                }
                catch
                {
                    if (_log != null)
                    {
                        _log.Error("Could not resolve LanConnectionWatcher", LogUtils.MethodName(this));
                    }
                }

                // Blocks this task's thread until cancellation, then stops each watcher that was
                // resolved; one that resolved but failed to start is still asked to stop.
                WaitHandle.WaitAll(new WaitHandle[] { token.WaitHandle });
                if (mdnsWatcher != null)
                {
                    mdnsWatcher.StopMonitoringMdnsEvents();
                }
                if (vxi11Watcher != null)
                {
                    vxi11Watcher.StopMonitoringVxi11();
                }
                if (netConnWatcher != null)
                {
                    netConnWatcher.StopMonitor();
                }
            },
            token);
        }

        /// <summary>
        /// Verifies the instrument exists by querying its LXI webserver and parsing the LXI description document.
        /// </summary>
        /// <param name="elementCopy">A copy of the original element being verified; any changes made to the device are expected to
        /// make the elementCopy not equivalent to its original representation, forcing the configuration to persist the new
        /// information.</param>
        /// <param name="device">The original device being verified; do not change this value.</param>
        /// <param name="lxiInfoProvider"></param>
        /// <returns></returns>
        private bool VerifyByLxiInformation(ModelElement elementCopy, ModelDeviceTcpip device, ILxiInfo lxiInfoProvider)
        {
            // Fetches the device's LXI description. It succeeds when a network entry of the
            // device's IP type lists a VISA address that fits the device's protocol and its remote
            // name or port; the identity fields are then copied from the page onto elementCopy.
            var tcpipElement = elementCopy as ModelDeviceTcpip;
            if (tcpipElement == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "This is not a valid element for this agent.";
                return false;
            }
            // construct the webpage... prefer an IP address over an actual hostname in case DNS is broken
            string Hostname = (!string.IsNullOrEmpty(tcpipElement.IpAddressString)) ? tcpipElement.IpAddressString : tcpipElement.HostName;
            // The IP address is preferred so a DNS problem doesn't block verification; a device
            // with neither value fails at once.
            if (Hostname.Length == 0)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "The device to be verified does not have a Hostname or IP Address";
                return false;
            }

            if (lxiInfoProvider == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "The LXI information provider is not available";
                return false;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            // The provider's shared timeout is lowered to 3000 ms for this one request and then
            // restored.
            int savedTimeout = lxiInfoProvider.Timeout;
            lxiInfoProvider.Timeout = 3000;
            LxiInfoXml lxiInfo = lxiInfoProvider.GetLxiInfo(Hostname);
            lxiInfoProvider.Timeout = savedTimeout;
            sw.Stop();
            if (sw.ElapsedMilliseconds > 1000)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: reading Lxi Info for {1} took {2} mSec!!!", 
                        LogUtils.MethodName(this), tcpipElement.ToString(), sw.ElapsedMilliseconds));
                }
            }
            // Without a page, verification fails.
            if (lxiInfo == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "The LXI information page could not be opened.";
                return false;
            }
            else
            {
                // Starts as failed with this reason, and only a matching address clears it, so a
                // page with no usable entry leaves "Invalid Visa Address.".
                elementCopy.Failed = true;
                elementCopy.FailedReason = "Invalid Visa Address."; // default
                foreach (NetworkInfoXml netInfo in lxiInfo.NetworkInfos)
                {
                    // this Ip address should have been present from discovery.... but we can be sure
                    if (!string.IsNullOrEmpty(tcpipElement.IpAddressString) && !netInfo.MatchIpType(tcpipElement.IpAddressString))
                    {
                        // When the device has an IP address, network entries of a different IP
                        // type are skipped.
                        continue;
                    }
                    bool gotmatch = false;
                    foreach (string visaAddress in netInfo.InstrumentAddressStrings)
                    {
                        // parse the visa address and determine whether we can use this entry
                        var parsedVisaString = new VisaInfo(visaAddress);
                        var parameter = string.Empty;
                        // The second VISA parameter, empty when absent, identifies the service:
                        // inst…, hislip…, or a socket port.
                        if (parsedVisaString.ParamArray.Length > 1)
                        {
                            parameter = parsedVisaString.ParamArray[1];
                        }

                        // For INSTR addresses only VXI-11 and HiSLIP devices are compared, each
                        // against entries of its own kind; entries of the other kind or with other
                        // parameters are passed over.
                        if (parsedVisaString.ResourceClass == VisaResourceClass.INSTR)
                        {
                            if (tcpipElement.Protocol.Equals(LxiMdnsServiceType.HiSlip.ToString(), StringComparison.InvariantCulture) ||
                                tcpipElement.Protocol.Equals(LxiMdnsServiceType.VXI11.ToString(), StringComparison.InvariantCulture))
                            {
                                // The first inst… entry decides for a VXI-11 device. Its name must
                                // equal RemoteName, or verification fails at once without looking
                                // at later entries.
                                if (parameter.StartsWith("inst", StringComparison.InvariantCulture) && tcpipElement.Protocol.Equals(LxiMdnsServiceType.VXI11.ToString(), StringComparison.InvariantCulture))
                                {
                                    if (!parameter.Equals(tcpipElement.RemoteName, StringComparison.InvariantCulture))
                                    {
                                        elementCopy.Failed = true;
                                        elementCopy.FailedReason = "Invalid remote device name.";
                                        return false;
                                    }
                                    gotmatch = true;
                                    break;
                                }
                                else if (parameter.StartsWith("hislip", StringComparison.InvariantCulture) && tcpipElement.Protocol.Equals(LxiMdnsServiceType.HiSlip.ToString(), StringComparison.InvariantCulture))
                                {
                                    // A HiSLIP entry matches either the bare remote name or
                                    // "name,port". With RemoteName hislip0 and Port 4880,
                                    // "hislip0" and "hislip0,4880" match, while "hislip0,4881"
                                    // fails at once.
                                    string combo = string.Format("{0},{1}", tcpipElement.RemoteName, tcpipElement.Port);
                                    if (!parameter.Equals(tcpipElement.RemoteName, StringComparison.InvariantCulture) && !parameter.Equals(combo, StringComparison.InvariantCulture))   
                                    {
                                        elementCopy.Failed = true;
                                        elementCopy.FailedReason = "Invalid hislip remote device name or port.";
                                        return false;
                                    }
                                    gotmatch = true;
                                    break;
                                }
                            }
                        }
                        else if (parsedVisaString.ResourceClass == VisaResourceClass.SOCKET && tcpipElement.Protocol.Equals(LxiMdnsServiceType.Socket.ToString(), StringComparison.InvariantCulture))
                        {
                            // A socket entry must name the device's port exactly ("5025" for Port
                            // 5025), and the first socket entry decides.
                            if (!parameter.Equals(tcpipElement.Port.ToString(), StringComparison.InvariantCulture))
                            {
                                elementCopy.Failed = true;
                                elementCopy.FailedReason = "Invalid socket port.";
                                return false;
                            }
                            gotmatch = true;
                            break;
                        }
                    }
                    // On a match the identity comes from the LXI page and the source is recorded
                    // as LxiXml; the remaining network entries are not examined.
                    if (gotmatch)
                    {
                        elementCopy.Failed = false;
                        tcpipElement.Manufacturer = lxiInfo.Manufacturer;
                        tcpipElement.ModelNumber = lxiInfo.Model;
                        tcpipElement.SerialNumber = lxiInfo.SerialNumber;
                        tcpipElement.FirmwareRevision = lxiInfo.FirmwareRevision;
                        tcpipElement.DetailsSource = ModelDeviceTcpip.DetailsSourceLxiXml;
                        tcpipElement.Description = lxiInfo.Description;
                        if (string.IsNullOrEmpty(tcpipElement.IpAddressString)) // MDNS will always have an IP Address
                        {
                            // should not happen... get it from LXI
                            tcpipElement.IpAddressString = netInfo.IpAddress;
                        }
                        break; // done with network info's, we must be good to go.
                    }
                }
                // True only when a match cleared the default failure.
                return !elementCopy.Failed;
            }
        }

        /// <summary>
        /// Identifies a device with *IDN? over a raw socket, and refuses when auto-identification
        /// is off because the query writes to the instrument. The device's own VISA name is used
        /// when it ends in SOCKET; otherwise an address on port 5025 is built from the IP address
        /// or host name.
        /// </summary>
        private bool VerifyBySocketIdn(ModelElement elementCopy, ModelDeviceTcpip device)
        {
            if (elementCopy == null)
            {
                return false;
            }
            if (device == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "No device model specified.";
                return false;
            }
            if (!device.AutoIdentify)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "Unable to determine device identity. Try allowing *IDN query.";
                return false; // don't do a dumb write on an instrument
            }
            var tcpipElement = elementCopy as ModelDeviceTcpip;
            if (tcpipElement == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "Element is not a TCPIP device.";
                return false; 
            }

            string useAddr = device.VisaName;
            if (string.IsNullOrWhiteSpace(useAddr) || !useAddr.ToUpper().EndsWith("SOCKET"))
            {
                // prefer an IP address over an actual hostname in case DNS is broken
                var hostName = device.IpAddressString;
                if (string.IsNullOrWhiteSpace(hostName))
                {
                    hostName = device.HostName;
                }
                if (string.IsNullOrWhiteSpace(hostName))
                {
                    elementCopy.Failed = true;
                    elementCopy.FailedReason = "The device to be verified does not have a Hostname or IP Address";
                    return false;
                }

                // For example, host myscope gives "TCPIP0::myscope::5025::SOCKET".
                useAddr = string.Format("TCPIP0::{0}::5025::SOCKET", hostName);
            }

            DeviceIdentifyingData deviceData = new DeviceIdentifyingData();
            // Socket queries always pass true as the third argument, and success records SocketIdn
            // as the details source.
            PerformIdnQuery(useAddr, deviceData, true);
            var result = ExtractIdentityInformation(elementCopy, deviceData, ModelDeviceTcpip.DetailsSourceSocketIdn);
            return result;
        }

        /// <summary>
        /// Returns the element pointed at by statically-defined device copy at the same LAN location, if the copy is mDNS verified. 
        /// Implies that the static element and the LXI device it points to are one and the same.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        private ModelElement FindLanLocationEquivalentVerifiedElement(ModelElement element, AceModelRestricted model)
        {
            // Returns the first model TCPIP device that is verified, not failed and at an
            // equivalent LAN location, or null. DoVerifyInternal treats a hit as meaning the
            // device's identity is already known.
            var elementDevice = element as ModelDeviceTcpip;
            if (elementDevice == null)
            {
                return null;
            }
            ModelDeviceTcpip equiv = (from i in model.GetDevices()
                                        where i is ModelDeviceTcpip && !i.Failed && i.Verified && ((ModelDeviceTcpip)i).IsEquivalentLanLocation(elementDevice)
                                        select i as ModelDeviceTcpip).FirstOrDefault();
            if (equiv == null)
            {
                return null;
            }
            return equiv;
        }

        /// <summary>
        /// Opens the VISA resource manager and a session to the address through the remote client,
        /// sets the attribute to 5000, and lets deviceData read and parse the *IDN? reply. The
        /// session, resource manager and client are released in finally blocks. Failures, including
        /// exceptions, are recorded in deviceData.FailedReason instead of being thrown.
        /// </summary>
        private bool PerformIdnQuery(string visaAddress, DeviceIdentifyingData deviceData, bool useTermChar = false)
        {
            try
            {
                var clientFactory = _container.Resolve<IIORemoteClientFactory>();
                var rmClient = clientFactory.GetRemoteAgilentVisaClient();
                try
                {
                    if (rmClient != null)
                    {
                        if (_log != null)
                        {
                            _log.Message(string.Format("{0}: *IDN? query to {1}.", LogUtils.MethodName(this), visaAddress));
                        }
                        rmClient.SetUseAgilentVisa(true);
                        int status = VisaBase.VI_ERROR_IO;
                        int defaultRM;
                        status = rmClient.ViOpenDefaultRM(out defaultRM);
                        try
                        {
                            if (status >= VisaBase.VI_SUCCESS)
                            {
                                int devSession;
                                status = rmClient.ViOpen(defaultRM, visaAddress, 0, 0, out devSession);
                                if (status >= VisaBase.VI_SUCCESS)
                                {
                                    try
                                    {
                                        ((IVisaIo)rmClient).ViSetAttribute(devSession, ViAttrTmoValue, 5000);
                                        deviceData.ReadAndParseIdnStringData(rmClient, devSession, visaAddress, useTermChar);
                                    }
                                    finally
                                    {
                                        rmClient.ViClose(devSession);
                                    }
                                    // A parsed reply with a manufacturer but no firmware revision
                                    // gets the placeholder "<unknown>".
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
                            rmClient.ViClose(defaultRM);
                        }
                    }
                }
                finally
                {
                    clientFactory.UngetRemoteClient(rmClient);
                }
            }
            catch (Exception e)
            {
                // The exception text becomes the failure reason, which callers then see through
                // ExtractIdentityInformation.
                deviceData.FailedReason = string.Format("{0} threw an exception: {1}", LogUtils.MethodName(this), e);
            }
                   
            // True only when neither a failure nor a warning was recorded.
            return (string.IsNullOrEmpty(deviceData.FailedReason) && string.IsNullOrEmpty(deviceData.WarningReason));
        }

        /// <summary>
        /// Converts an element into an ArgMap via the same record builders used for persistence, so
        /// manual add and edit expose the stored keys. Other element types give an empty,
        /// case-insensitive map.
        /// </summary>
        private ArgMap GetElementRepresentation(ModelElement element)
        {
            var device = element as ModelDeviceTcpip;
            var intf = element as ModelInterfaceTcpip;
            Dictionary<string, string> dict = null;
            if (device != null)
            {
                var deviceData = CreateDeviceRepresentation(device);
                dict = deviceData.Properties;
            }
            else if (intf != null)
            {
                var ifaceData = CreateInterfaceRepresentation(intf);
                dict = ifaceData.Properties;
            }
            else
            {
                dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            ArgMap toReturn = ApiDataRepresentation.PropertyDictionaryToArgMap(dict);
            return toReturn;
        }

        /// <summary>
        /// Same entity means same PersistentId, whatever the other properties are.
        /// </summary>
        private bool AreSameEntity(ModelElement toMerge, ModelElement inModel)
        {
            return toMerge.PersistentId == inModel.PersistentId;
        }

        /// <summary>
        /// Compares with IsEquivalent only when both are TCPIP devices or both are TCPIP
        /// interfaces; a device compared with an interface is never equivalent.
        /// </summary>
        private bool AreEquivalentElements(ModelElement toMerge, ModelElement inModel)
        {
            bool sameDevices = (toMerge is ModelDeviceTcpip && inModel is ModelDeviceTcpip);
            bool sameInterface = (toMerge is ModelInterfaceTcpip && inModel is ModelInterfaceTcpip);
            bool result = false;

            if (sameDevices || sameInterface)
            {
                result = toMerge.IsEquivalent(inModel);
            }

            return result;
        }

        /// <summary>
        /// Presence check used when another verified device already vouches for the identity. An
        /// HTTP page answering within 2000 ms is enough; otherwise the hardware configuration
        /// verifies the element. Non-TCPIP elements are never present.
        /// </summary>
        private bool IsPresentInHw(ModelElement element)
        {
            bool isPresent = false;

            var tcpipElement = element as ModelDeviceTcpip;
            if (tcpipElement != null)
            {
                if (HasWebPageNow(tcpipElement, 2000))
                {
                    isPresent = true;
                }
                else
                {
                    IConfigDll hwConfig = _container.Resolve<IConfigDll>(AgentName);
                    if (hwConfig != null)
                    {
                        hwConfig.InitializeDll();
                        hwConfig.VerifyElement(element);
                        hwConfig.UninitializeDll();
                        // VerifyElement reports through element.Failed; DoVerifyInternal then sets
                        // Failed and FailedReason itself from this result.
                        isPresent = !element.Failed;
                    }
                }
            }

            return isPresent;
        }

        /// <summary>
        /// True only when an HTTP GET to the device's root page (IP address preferred over host
        /// name) returns 200 OK within the timeout. The cache is bypassed so a stored response
        /// can't count, and timeouts, connection errors and error statuses surface as WebException
        /// and yield false.
        /// </summary>
        private bool HasWebPageNow(ModelDeviceTcpip lxiDevice, int timeoutMs)
        {
            bool isPresent = false;
            string hostname = string.IsNullOrEmpty(lxiDevice.IpAddressString) ? lxiDevice.HostName : lxiDevice.IpAddressString;
            if (string.IsNullOrEmpty(hostname))
            {
                return false;
            }

            var uriText = string.Format("http://{0}", hostname);
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriText);
                request.Timeout = timeoutMs;
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response != null && response.StatusCode == HttpStatusCode.OK)
                    {
                        isPresent = true;
                    }
                }
            }
            catch (WebException)
            {
                isPresent = false;
            }
            return isPresent;
        }

        /// <summary>
        /// Reads the LXI description of an mDNS LXI instrument with a 3000 ms timeout and appends
        /// one device per VISA address in the first network entry. Addresses that
        /// BuildDeviceModelFromAddressString can't use are skipped, and a missing page is only
        /// logged.
        /// </summary>
        private void AddLxiInformationDevices(ModelDeviceTcpip lxiDevice, List<ModelElement> outputList)
        {
            if (lxiDevice == null || _lxiInfo == null || outputList == null)
            {
                return;
            }
            string hostname = string.IsNullOrEmpty(lxiDevice.IpAddressString) ? lxiDevice.HostName : lxiDevice.IpAddressString;
            if (hostname.Length == 0)
            {
                return; // should not happen
            }
            Stopwatch sw = new Stopwatch();
            sw.Start();
            int savedTimeout = _lxiInfo.Timeout;
            _lxiInfo.Timeout = 3000;
            LxiInfoXml info = _lxiInfo.GetLxiInfo(hostname);
            _lxiInfo.Timeout = savedTimeout;
            sw.Stop();
            if (sw.ElapsedMilliseconds > 1000)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("{0}: reading Lxi Info for {1} took {2} mSec!!!",
                        LogUtils.MethodName(this), hostname, sw.ElapsedMilliseconds));
                }
            }
            if (info == null)
            {

                if (_log != null)
                {
                    string message = string.Format("{0}: Did not find LXI Information for '{1}', host '{2}', IP {3}",
                        LogUtils.MethodName(this), lxiDevice.Protocol, lxiDevice.HostName, lxiDevice.IpAddressString);
                    _log.Message(message);
                }
                return;
            }
            else
            {
                // A page without network entries adds nothing.
                if (info.NetworkInfos.Length > 0)
                {
                    if (lxiDevice.DetailsSource.Equals(ModelDeviceTcpip.DetailsSourceMdns, StringComparison.InvariantCulture)
                        && lxiDevice.Protocol.Equals(LxiMdnsServiceType.LXI.ToString(), StringComparison.InvariantCulture))
                    {
                        // Only the first network entry's addresses are used, even when the page
                        // lists several network entries.
                        foreach (string visaAddress in info.NetworkInfos[0].InstrumentAddressStrings)
                        {
                            var serviceDevice = BuildDeviceModelFromAddressString(visaAddress, lxiDevice);
                            if (serviceDevice != null)
                            {
                                outputList.Add(serviceDevice);
                                if (_log != null)
                                {
                                    string message = string.Format("{0}: adding service '{1}' for host '{2}', IP {3}, PID {4}",
                                        LogUtils.MethodName(this), serviceDevice.Protocol, serviceDevice.HostName, serviceDevice.IpAddressString, serviceDevice.PersistentId);
                                    _log.Message(message);                                    
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects a copy of every model TCPIP device whose non-empty IP address equals the
        /// source's, ignoring case; the source's own model entry matches too. When deleting, static
        /// copies stay but are marked failed and other copies are marked Deleted. With deleting
        /// false, nothing is added.
        /// </summary>
        private void QueueDeleteOfSameIPAddressDevices(ModelDeviceTcpip sourceDevice, bool deleting, AceModelRestricted model, List<ModelElement> outputList)
        {
            if (sourceDevice == null || model == null)
            {
                return;
            }
            var modelDevices = model.GetDevices();
            foreach (ModelElement element in modelDevices)
            {
                var device = element as ModelDeviceTcpip;
                if (device != null 
                    && !string.IsNullOrEmpty(device.IpAddressString)
                    && device.IpAddressString.Equals(sourceDevice.IpAddressString, StringComparison.InvariantCultureIgnoreCase)
                    )
                {
                    var copy = element.MakeCopy();
                    if ( deleting )
                    {
                        if ( copy.StaticallyDefined )
                        {
                            copy.Failed = true;
                            copy.FailedReason = "LXI mDNS instrument service deleted.";
                        }
                        else
                        {
                            copy.Deleted = true;
                        }
                        outputList.Add( copy );
                        if ( _log != null && _verbose )
                        {
                            string message = string.Format( "{0}: verifying service '{1}' for host '{2}', IP {3}",
                                LogUtils.MethodName( this ), device.Protocol, device.HostName, device.IpAddressString );
                            _log.Message( message );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns one VISA address from an LXI page into a new device carrying the source's details,
        /// decided by the second VISA parameter. Empty or inst… gives VXI-11 (remote name
        /// defaulting to inst0, port 0). hislip… gives HiSLIP (the port after a comma, else 4880),
        /// and a SOCKET resource gives Socket. Other parameters or classes return null.
        /// </summary>
        private ModelDeviceTcpip BuildDeviceModelFromAddressString(string addressString, ModelDeviceTcpip sourceDevice)
        {
            ModelDeviceTcpip copy = sourceDevice.CopyDetailsToNewDevice() as ModelDeviceTcpip;
            var info = new VisaInfo(addressString);
            // A parse error, or an address without parameters, yields no device, and the copy made
            // above is discarded.
            if (info.ParseError || info.ParamArray.Length == 0)
            {
                return null;
            }
            var parameter = string.Empty;
            if (info.ParamArray.Length > 1)
            {
                parameter = info.ParamArray[1];
            }
            // The copy keeps an mDNS details source; any other source becomes LxiXml.
            if (!copy.DetailsSource.Equals(ModelDeviceTcpip.DetailsSourceMdns))
            {
                copy.DetailsSource = ModelDeviceTcpip.DetailsSourceLxiXml;
            }
            if (info.ResourceClass == VisaResourceClass.INSTR)
            {
                // default if no parameter
                if (string.IsNullOrEmpty(parameter) || parameter.StartsWith("inst", StringComparison.InvariantCultureIgnoreCase))
                {
                    copy.Protocol = LxiMdnsServiceType.VXI11.ToString();
                    copy.Port = 0;
                    copy.RemoteName = parameter;
                    if (string.IsNullOrEmpty(parameter))
                    {
                        copy.RemoteName = "inst0";
                    }
                }
                else if (parameter.StartsWith("hislip", StringComparison.InvariantCultureIgnoreCase))
                {
                    // For example, "hislip0,4881" gives remote hislip0 and port 4881, while
                    // "hislip0,x" gives hislip0 with port 4880 because the tail does not parse.
                    string port = string.Empty;
                    if (parameter.Contains<char>(','))
                    {
                        port = parameter.Substring(parameter.IndexOf(",", StringComparison.InvariantCulture) + 1);
                        parameter = parameter.Substring(0, parameter.IndexOf(",", StringComparison.InvariantCulture));
                    }
                    copy.Protocol = LxiMdnsServiceType.HiSlip.ToString();
                    copy.RemoteName = parameter;
                    copy.Port = 4880;
                    if (!string.IsNullOrEmpty(port))
                    {
                        int test = -1;
                        if (int.TryParse(port, out test))
                        {
                            copy.Port = test;
                        }
                    }
                }
                else // something else... any other parameter (inst0, hislip> is unhandled at present).
                {
                    return null;
                }
            }
            else if (info.ResourceClass == VisaResourceClass.SOCKET)
            {
                copy.Protocol = LxiMdnsServiceType.Socket.ToString();
                copy.RemoteName = string.Empty;
                copy.Port = 5025;
                int test = -1;
                // A numeric parameter such as "6000" becomes the port; an empty or non-numeric
                // parameter leaves 5025.
                if (int.TryParse(parameter, out test))
                {
                    copy.Port = test;
                }
            }
            else 
            {
                return null; 
            }
            return copy;
        }

        /// <summary>
        /// This method differs from the corresponding Usb method (which calls the generic with a default 
        /// details source parameter) because the VISA Name is hard-coded here. For TCPIP, there are several
        /// TypeSourceDetail entries, of which only the VisaNameIdn or the default can be successfully used
        /// by this method. LxiInfoXml details or Socket based Idn query refer to a remote port on the remote instrument (or
        /// proxy) and cannot be used.
        /// </summary>
        /// <param name="elementCopy"></param>
        /// <param name="deviceData"></param>
        /// <returns></returns>
        private bool ExtractIdentityInformation(ModelElement elementCopy, DeviceIdentifyingData deviceData)
        {
            // Records VisaNameIdn as the source on success.
            return ExtractIdentityInformation(elementCopy, deviceData, ModelDeviceTcpip.DetailsSourceVisaNameIdn);
        }

        /// <summary>
        /// Copies the identity fields and both reasons from the *IDN? result onto the copy. Failed
        /// and Warning are derived from whether each reason is non-empty, and the details source is
        /// recorded only when there is no failure. A null result, or a non-TCPIP element, fails the
        /// element.
        /// </summary>
        private bool ExtractIdentityInformation(ModelElement elementCopy, DeviceIdentifyingData deviceData, string detailsSource)
        {
            if (elementCopy == null)
            {
                return false;
            }
            if (deviceData == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "*IDN? response unavailable or invalid.";
                return false;
            }

            var tcpipElement = elementCopy as ModelDeviceTcpip;
            if (tcpipElement == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = string.Format("{0}: ModelElement not ModelDeviceTcpip", LogUtils.MethodName(this));
                return false;
            }
            tcpipElement.Manufacturer = deviceData.Manufacturer;
            tcpipElement.ModelNumber = deviceData.ModelNumber;
            tcpipElement.SerialNumber = deviceData.SerialNumber;
            tcpipElement.FirmwareRevision = deviceData.FirmwareRevision;
            tcpipElement.FailedReason = deviceData.FailedReason;
            tcpipElement.WarningReason = deviceData.WarningReason;
            tcpipElement.Failed = !string.IsNullOrEmpty(deviceData.FailedReason);
            tcpipElement.Warning = !string.IsNullOrEmpty(deviceData.WarningReason);
            if (!tcpipElement.Failed)
            {
                tcpipElement.DetailsSource = detailsSource;
            }
            return !elementCopy.Failed;
        }

        /// <summary>
        /// Fills in a host name by reverse DNS for non-static devices that verified successfully,
        /// but only when the host name is empty or ends with "local" in any case. For example,
        /// scope.local is replaced by the DNS name of the device's IP address. Lookup errors are
        /// logged and leave the name unchanged.
        /// </summary>
        private void DoDnsLookupIfNeeded(ModelElement element)
        {
            var device = element as ModelDeviceTcpip;
            if (device == null || _requestService == null || device.Failed)
            {
                return;
            }
            // Statically defined devices keep the host name the user entered.
            if (device.StaticallyDefined)
            {
                return;
            }
            if (string.IsNullOrEmpty(device.HostName) || device.HostName.EndsWith("local", true, CultureInfo.InvariantCulture))
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                try
                {
                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        // Only a non-empty answer replaces the host name.
                        IPHostEntry hostEntry = Dns.GetHostEntry(device.IpAddressString);
                        if (!string.IsNullOrEmpty(hostEntry.HostName))
                        {
                            device.HostName = hostEntry.HostName;
                        }
                    }
                }
                catch (ArgumentNullException)
                {
                    if (_log != null)
                    {
                        _log.Error(string.Format("Null IpAddress for {0}", device.VisaName), LogUtils.MethodName(this));
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    if (_log != null)
                    {
                        _log.Error(string.Format("Argument out of range exception for {0}", device.IpAddressString), LogUtils.MethodName(this));
                    }
                }
                catch (SocketException)
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("IpAddress {0} could not be resolved", device.IpAddressString), LogUtils.MethodName(this));
                    }
                }
                catch (ArgumentException)
                {
                    // This general handler sits after ArgumentNullException and
                    // ArgumentOutOfRangeException because both derive from ArgumentException, and
                    // C# rejects a catch clause already covered by an earlier one.
                    if (_log != null)
                    {
                        _log.Error(string.Format("Invalid IpAddress {0}", device.IpAddressString), LogUtils.MethodName(this));
                    }
                }
                // The timing covers the network check and the lookup, and a lookup slower than one
                // second is logged.
                sw.Stop();
                if (sw.ElapsedMilliseconds > 1000 && _log != null)
                {
                    _log.Message(string.Format("IoAgentModuleTcpip: DNS lookup for {0} hostname {1} took {2} mSec!!!",
                        device.IpAddressString, device.HostName, sw.ElapsedMilliseconds));
                }
            }
        }
    }
}
