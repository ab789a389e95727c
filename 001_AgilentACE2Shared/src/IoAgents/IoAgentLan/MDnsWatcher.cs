/*
 * Turns mDNS service-change events from LxiMdnsBrowser into discovery, verify and data-update
 * requests on an IRequestService. StartMonitoringMdnsEvents sets a static monitoring flag, may
 * wait for statically defined LAN devices to verify, subscribes to the browser event, and starts
 * two background tasks. One task polls the TCPIP interface's AutoDiscoverDevices setting to attach
 * or detach the event handler. The other task waits on a ManualResetEvent shared with the
 * MdnsAggregator and drains due records to RequestAddMdnsRecord or RequestRemoveMdnsRecord.
 * SetRequestService must be called first, or both request methods return without effect.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.Common_Resources;
using Agilent.ACE2.Shared.Core_Models;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Framework.Initialization;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Agilent.TMFramework.Connectivity;
using Connectivity.CommonOsAbstractions;
using Agilent.TMFramework.Connectivity.MdnsBrowser;
#endregion

namespace Agilent.ACE2.Shared.IoAgents.IoAgentLan
{
    /// <summary>
    /// Common functionality for handling events, starting and stopping the 
    /// mDNS event subscriptions and sending messages to the core server.
    /// </summary>
    public class MDnsWatcher : IDisposable
    {
        #region Fields

        private IRequestService _requestService;
        private ModelInterfaceTcpip _interface;
        private IAceLog _log;
        private AceModelRestricted _model;
        /// <summary>
        /// Gates the verbose log messages from the RequestVerify and RequestDataUpdate paths; the
        /// LXI discovery messages are logged regardless.
        /// </summary>
        private bool _verbose;
        /// <summary>
        /// Static, so Start and Stop on different instances serialize against each other.
        /// </summary>
        private static readonly Object s_eventLockObject = new Object();
        /// <summary>
        /// Static flag shared by all instances; both background loops exit once it reads false.
        /// </summary>
        protected static bool s_monitoring = false;
        /// <summary>
        /// When false, events skip the aggregator and are dispatched at once instead of being
        /// batched per source.
        /// </summary>
        private bool _enableMdnsAggreator = true;
        private MdnsAggregator _mdnsAggregator;
        /// <summary>
        /// Shared with the aggregator and its sources: their timers set it when records come due,
        /// and Stop sets it to wake the handler loop so it can exit.
        /// </summary>
        private ManualResetEvent _mdnsHandleRequest;

        #endregion

        #region Properties

        #endregion

        #region Construction

        /// <summary>
        /// MDnsWatcher constructor.
        /// </summary>
        /// <param name="model">Class based on ModelElement containing all info defined in the Ioconfig file.</param>
        public MDnsWatcher(AceModelRestricted model, IAceLog log = null) 
        {
            _model = model;
            _log = log;
            // Starts unsignalled, so HandleQueuedMdnsRecords blocks until a source timer fires or
            // monitoring stops.
            _mdnsHandleRequest = new ManualResetEvent(false);
            _mdnsAggregator = new MdnsAggregator(_mdnsHandleRequest);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads the static flag, so it is true if any instance has started monitoring.
        /// </summary>
        public bool IsMonitoring 
        {
            get { return s_monitoring; }
        }

        /// <summary>
        /// Set request service.
        /// </summary>
        /// <param name="requestService">The request service.</param>
        public void SetRequestService(IRequestService requestService)
        {
            _requestService = requestService;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Call to start mDNS Event Monitoring
        /// </summary>
        public virtual void StartMonitoringMdnsEvents()
        {
            lock (s_eventLockObject)
            {
                if (!s_monitoring)
                {
                    // Refreshes _interface from the model before the AutoDiscoverDevices setting
                    // is read.
                    this.GetDefaultInterface();
                    bool autoDiscoverDevices = _interface.AutoDiscoverDevices;

                    // Set before the wait below because that wait loop also checks the flag and
                    // would otherwise stop after its first poll.
                    s_monitoring = true;

                    if(autoDiscoverDevices)  // Only start scanning on AutoDiscoverDevices
                    {
                        // Blocks inside the lock for up to 30 s; the result is ignored, so mDNS
                        // starts whether or not every static device verified.
                        WaitForStaticDeviceVerificationSuccess();

                        this.StartMdns();

                        if (_log != null)
                        {
                            _log.Message("mDNS Monitoring has started. Registered for service change events.");
                        }
                    }

                    // Both tasks start even with auto-discovery off, so the watcher can start mDNS
                    // later if the setting is switched on.
                    Task.Factory.StartNew(WatchAutoDiscoverDevices);
                    Task.Factory.StartNew(HandleQueuedMdnsRecords);
                }
            }
        }

        /// <summary>
        /// Call to stop mDNS Event Monitoring
        /// </summary>
        public virtual void StopMonitoringMdnsEvents()
        {
            lock (s_eventLockObject)
            {
                if (s_monitoring)
                {
                    // The handler is detached before the flag is cleared, so no new records reach
                    // the aggregator once the loops begin to exit.
                    this.StopMdns();

                    s_monitoring = false;

                    _mdnsAggregator.Clear();
                    // Wakes the handler loop from WaitOne; it then drains an empty aggregator,
                    // sees the flag is false and returns.
                    _mdnsHandleRequest.Set();

                    if (_log != null)
                    {
                        _log.Message("mDNS Monitoring has stopped.");
                    }
                }
            }
        }

        /// <summary>
        /// Runs on its own task from StartMonitoringMdnsEvents until monitoring stops, forwarding
        /// each due record according to its IsAdded flag.
        /// </summary>
        private void HandleQueuedMdnsRecords() 
        {
            while (s_monitoring) 
            {
                if (_mdnsHandleRequest.WaitOne()) 
                {
                    // Reset comes before the drain, so a timer that fires during the drain sets
                    // the event again and its records are picked up on the next pass.
                    _mdnsHandleRequest.Reset();

                    List<mDNSRecord> dueRecords = _mdnsAggregator.GetAndResetDueRecords();
                    foreach (mDNSRecord mdnsRecord in dueRecords) 
                    {
                        if (mdnsRecord.IsAdded)
                        {
                            this.RequestAddMdnsRecord(mdnsRecord);
                        }
                        else
                        {
                            this.RequestRemoveMdnsRecord(mdnsRecord);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An LxiDevice record goes to RequestDiscovery. Every other type is matched to known TCPIP
        /// devices; statically defined matches get their failed state cleared and mDNS identity
        /// strings copied in, then are verified. The encoded element itself is then verified too.
        /// </summary>
        public void RequestAddMdnsRecord(mDNSRecord record)
        {
            if (_requestService == null) return;
            if (record == null) return;

            ModelElement temp = EncodeMdnsRecord(record);

            // Only LxiDevice takes this path; LxiDevice2 records fall into the verify path below.
            if (record.ServiceType == LxiMdnsServiceType.LxiDevice)
            {
                _requestService.RequestDiscovery(new WorkItem(temp, WorkItemIntent.NormalItemProcessing));

                if (_log != null)
                {
                    _log.Message(string.Format("Add LXI for {0}, {1} via RequestDiscovery.", record.HostName, record.IpAddress), LogUtils.MethodName(this));
                }
            }
            else
            {
                // EncodeMdnsRecord always builds a ModelDeviceTcpip, so this cast yields the same
                // object.
                ModelDeviceTcpip lanElement = temp as ModelDeviceTcpip;
                // Get any manually defined LAN instruments in the database.
                List<ModelDeviceTcpip> matching = _model.GetDevices()
                    .Where(d => d is ModelDeviceTcpip && ((d as ModelDeviceTcpip).IsEquivalentLanLocation(lanElement)))
                    .Select(d => d as ModelDeviceTcpip).ToList();

                // Matches are devices already in the model at an equivalent LAN location to the
                // announced element.
                foreach (ModelDeviceTcpip match in matching)
                {
                    // Only send verify request for manually entered instruments or new instruments.
                    if (match.StaticallyDefined)
                    {
                        ModelDeviceTcpip copy = match.MakeCopy() as ModelDeviceTcpip;

                        // Clear any failed state internally
                        copy.Failed = false;
                        copy.FailedReason = string.Empty;

                        // Update the read library strings
                        copy.Manufacturer = lanElement.Manufacturer;
                        copy.ModelNumber = lanElement.ModelNumber;
                        copy.SerialNumber = lanElement.SerialNumber;
                        copy.FirmwareRevision = lanElement.FirmwareRevision;
                        copy.DetailsSource = lanElement.DetailsSource;

                        // The copy, not the model's own device, is what is submitted.
                        _requestService.RequestVerify(copy);

                        if (_log != null && _verbose)
                        {
                            _log.Message(string.Format("Add {0}, PID {1} via RequestVerify.", copy.VisaName, copy.PersistentId), LogUtils.MethodName(this));
                        }
                    }
                }

                // Set off verification process for this IP address as well.
                _requestService.RequestVerify(temp);

                if (_log != null && _verbose)
                {
                    _log.Message(string.Format("Add {0}, {1}, protocol {2} , PID {3} via RequestVerify.", new object[] { record.HostName, record.IpAddress, record.ServiceType, temp.PersistentId}), LogUtils.MethodName(this));
                }
            }
        }

        /// <summary>
        /// Mirrors RequestRemoveMdnsRecord's counterpart. An LxiDevice removal goes to discovery
        /// marked Deleted. For other types, each matching model device is updated: statically
        /// defined ones are marked Failed with refreshed identity strings, and the others are
        /// marked Deleted. Unlike the add path, the encoded element is not itself submitted.
        /// </summary>
        public void RequestRemoveMdnsRecord(mDNSRecord record)
        {
            if (_requestService == null) return;
            if (record == null) return;

            if (record.ServiceType == LxiMdnsServiceType.LxiDevice)
            {
                ModelElement element = EncodeMdnsRecord(record);
                // EncodeMdnsRecord already sets Deleted from !IsAdded; this makes it explicit for
                // the discovery request.
                element.Deleted = true;

                _requestService.RequestDiscovery(new WorkItem(element, WorkItemIntent.NormalItemProcessing));
                if (_log != null)
                {
                    _log.Message(string.Format("Delete LXI for {0}, {1} via RequestDiscovery.", record.HostName, record.IpAddress), LogUtils.MethodName(this));
                }
            }
            else
            {
                // Set off possible removal process for this IP address.
                ModelElement temp = EncodeMdnsRecord(record);

                ModelDeviceTcpip lanElement = temp as ModelDeviceTcpip;
                // Get any manually defined LAN instruments in the database.
                List<ModelDeviceTcpip> matching = _model.GetDevices()
                    .Where(d => d is ModelDeviceTcpip && ((d as ModelDeviceTcpip).IsEquivalentLanLocation(lanElement)))
                    .Select(d => d as ModelDeviceTcpip).ToList();

                foreach (ModelDeviceTcpip match in matching)
                {
                    ModelDeviceTcpip copy = match.MakeCopy() as ModelDeviceTcpip;
                    if (copy.StaticallyDefined)
                    {
                        copy.Failed = true;
                        copy.FailedReason = "LXI Mdns detected disconnect of manually defined device.";

                        // Update the read library strings
                        copy.Manufacturer = lanElement.Manufacturer;
                        copy.ModelNumber = lanElement.ModelNumber;
                        copy.SerialNumber = lanElement.SerialNumber;
                        copy.FirmwareRevision = lanElement.FirmwareRevision;
                        copy.DetailsSource = lanElement.DetailsSource;
                    }
                    else
                    {
                        copy.Deleted = true;
                    }

                    // Sent as a data update, not a verify, because a removal leaves nothing to
                    // contact.
                    _requestService.RequestDataUpdate(new WorkItem(copy, WorkItemIntent.NormalItemProcessing));

                    if (_log != null && _verbose)
                    {
                        _log.Message(string.Format("Delete/fail {0}, PID {1} via RequestDataUpdate.", copy.VisaName, copy.PersistentId), LogUtils.MethodName(this));
                    }
                }
            }
        }

        /// <summary>
        /// Events with neither a host name nor an address are dropped. Other events are turned into
        /// an mDNSRecord holding host, address, TXT fields, service type, adapter and port.
        /// </summary>
        private void LxiMdnsAdaptor_LxiMdnsServiceChanged(object sender, LxiMdnsServiceChangedEventArgs args)
        {
            if (args == null || args.Service == null ||
                (string.IsNullOrEmpty(args.Service.HostName) && string.IsNullOrEmpty(args.Service.HostIpAddress)))
            {
                return;
            }

            string serviceName = args.Service.ServiceName;
            int adapterIndex = args.AdapterIndex;

            mDNSRecord record = mDNSRecord.CreateInstance(serviceName, args.Service.HostName);
            // An address that is not a legal IP is not copied, leaving whatever CreateInstance
            // set; the aggregator keys sources on this field.
            if (IPAddressEX.IsLegalIPAddress(args.Service.HostIpAddress))
            {
                record.IpAddress = args.Service.HostIpAddress;
            }

            GetTextRecordInfo(args, record);

            record.ServiceType = args.Service.ServiceType;
            record.AdapterIndex = args.AdapterIndex;
            // The port is stored in the field for its service type; VXI11Instrument has no port
            // field and is given port 0 when encoded.
            switch (args.Service.ServiceType)
            {
                case LxiMdnsServiceType.LxiDevice:
                case LxiMdnsServiceType.LxiDevice2:
                    {
                        record.PortHttp = args.Service.Port;
                        break;
                    }
                case LxiMdnsServiceType.RawScpi:
                    {
                        record.PortScpiRaw = args.Service.Port;
                        break;
                    }
                case LxiMdnsServiceType.HiSLIPInstrument:
                    {
                        record.PortHiSlip = args.Service.Port;
                        break;
                    }
            }

            record.IsAdded = args.Added;

            // The aggregator path debounces bursts per source; the direct path issues a request
            // per event.
            if (_enableMdnsAggreator)
            {
                _mdnsAggregator.AddRecord(record);
            }
            else
            {
                if (args.Added)
                {
                    this.RequestAddMdnsRecord(record);
                }
                else
                {
                    this.RequestRemoveMdnsRecord(record);
                }
            }
        }

        /// <summary>
        /// TXT field names are lower-cased before matching, so "Model" and "MODEL" both set Model;
        /// unrecognized names are ignored.
        /// </summary>
        private static void GetTextRecordInfo(LxiMdnsServiceChangedEventArgs args, mDNSRecord record)
        {
            if (args.Service.TxtFields != null)
            {
                foreach (LxiMdnsTxtField field in args.Service.TxtFields)
                {
                    switch (field.Name.ToLower())
                    {
                        case "manufacturer":
                            {
                                record.Manufacturer = field.Value;
                                break;
                            }
                        case "model":
                            {
                                record.Model = field.Value;
                                break;
                            }
                        case "serialnumber":
                            {
                                record.SerialNumber = field.Value;
                                break;
                            }
                        case "firmwareversion":
                            {
                                record.FirmwareVersion = field.Value;
                                break;
                            }
                        case "txtvers":
                            {
                                record.Txtvers = field.Value;
                                break;
                            }
                        case "path":
                            {
                                record.HttpPath = field.Value;
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a TCPIP device element from the record. The element is parented to the current
        /// default TCPIP interface and marked MDNSVerified with mDNS as its details source.
        /// </summary>
        protected ModelElement EncodeMdnsRecord(mDNSRecord record)
        {
            ModelDeviceTcpip temp = new ModelDeviceTcpip();

            // Encode the information from the mDNS event into a model element.
            temp.HostName = record.HostName;
            // Strips the trailing dot of a fully qualified name, e.g. "scope1.local." becomes
            // "scope1.local".
            if (temp.HostName.EndsWith(".", StringComparison.InvariantCulture))
            {
                temp.HostName = temp.HostName.Substring(0, temp.HostName.Length - 1);
            }

            temp.Manufacturer = record.Manufacturer;
            temp.ModelNumber = record.Model;

            // Reconstruct the model number so it can be used to lookup the driver library
            temp.ModelNumber = InstrumentId.ReconstructMdnsModel(record.Model);

            temp.SerialNumber = record.SerialNumber;
            temp.FirmwareRevision = record.FirmwareVersion;
            temp.MDNSVerified = true;
            temp.AgentName = IoAgentModuleTcpip.GetAgentId();
            temp.Description = record.ServiceName;
            temp.AdapterIndex = record.AdapterIndex;
            temp.DetailsSource = ModelDeviceTcpip.DetailsSourceMdns;
            temp.IpAddressString = record.IpAddress;
            // The protocol is the enum member's name as text.
            temp.Protocol = record.ServiceType.ToString();

            switch (record.ServiceType)
            {
                // RemoteName is set per type: empty for RawScpi, "inst0" for VXI11Instrument and
                // "hislip0" for HiSLIP. LxiDevice keeps the element's default.
                case LxiMdnsServiceType.RawScpi:
                    {
                        temp.Port = record.PortScpiRaw;
                        temp.RemoteName = string.Empty;
                        break;
                    }
                case LxiMdnsServiceType.LxiDevice:
                case LxiMdnsServiceType.LxiDevice2:
                    {
                        temp.Port = record.PortHttp;
                        break;
                    }
                case LxiMdnsServiceType.VXI11Instrument:
                    {
                        temp.Port = 0;   // signals to server the port behavior is like vxi-11
                        temp.RemoteName = "inst0";
                        break;
                    }
                case LxiMdnsServiceType.HiSLIPInstrument:
                    {
                        temp.Port = record.PortHiSlip;
                        temp.RemoteName = "hislip0";
                        break;
                    }
            }
            // A removal record yields an element that is both Deleted and Failed.
            temp.Deleted = !record.IsAdded;
            temp.Failed = !record.IsAdded;
            // Re-reads the interface on every encode so the parent follows the model; ParentId is
            // empty when no TCPIP interface exists.
            GetDefaultInterface();
            temp.Parent = _interface;
            temp.ParentId = (_interface == null) ? string.Empty : _interface.PersistentId;

            return temp;
        }

        /// <summary>
        /// The interface lookup here only feeds the log line, so it runs only when a log is
        /// present.
        /// </summary>
        protected virtual void StartMdns()
        {
            // Get the interface for ethernet so we know its drivertype.
            if (_log != null)
            {
                this.GetDefaultInterface();
                if (_interface != null)
                {
                    _log.Message(string.Format("AutoDiscoverDevices {0} (controls active mDNS watching).", _interface.AutoDiscoverDevices), LogUtils.MethodName(this));
                }
            }

            LxiMdnsBrowser.ConfigureServiceMonitoring(0, new byte[0],
                LxiMdnsServiceType.LxiDevice | LxiMdnsServiceType.RawScpi | LxiMdnsServiceType.VXI11Instrument | LxiMdnsServiceType.HiSLIPInstrument);
            // StartMonitoringMdnsEvents and WatchAutoDiscoverDevices call this, each time a
            // switch-on is seen.
            LxiMdnsBrowser.LxiMdnsServiceChanged += LxiMdnsAdaptor_LxiMdnsServiceChanged;
        }

        /// <summary>
        /// Only detaches the handler; the browser's service monitoring configuration is left as
        /// set.
        /// </summary>
        protected virtual void StopMdns()
        {
            LxiMdnsBrowser.LxiMdnsServiceChanged -= LxiMdnsAdaptor_LxiMdnsServiceChanged;
        }

        /// <summary>
        /// Polls every 200 ms and attaches or detaches the event handler when AutoDiscoverDevices
        /// changes value. The first value read is the baseline, so only later changes act.
        /// </summary>
        private void WatchAutoDiscoverDevices()
        {
            this.GetDefaultInterface();
            bool autoDiscover = _interface.AutoDiscoverDevices;

            while (s_monitoring)
            {
                this.GetDefaultInterface();
                // If the interface vanishes from the model, the last known value is kept so no
                // toggle happens.
                bool newAutoDiscover = (_interface == null) ? autoDiscover : _interface.AutoDiscoverDevices;
                if (autoDiscover != newAutoDiscover)
                {
                    autoDiscover = newAutoDiscover;

                    if (newAutoDiscover)
                    {
                        this.StartMdns();

                        if (_log != null)
                        {
                            _log.Message("AutoDiscoverDevices switched on: Starting mDNS.");
                        }
                    }
                    else
                    {
                        this.StopMdns();

                        if (_log != null)
                        {
                            _log.Message("AutoDiscoverDevices switched off: Stopping mDNS.");
                        }
                    }
                }

                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Prefers an interface whose VISA name matches "TCPIP0", then the first whose VISA name
        /// starts with "TCPIP" in any case. The "as" cast leaves _interface null when the match is
        /// not a ModelInterfaceTcpip.
        /// </summary>
        private void GetDefaultInterface()
        {
            _interface = _model.GetInterfaces().Where(i => i.VisaNameMatches("TCPIP0")).ToArray().FirstOrDefault() as ModelInterfaceTcpip;
            if (_interface == null)
            {
                _interface = _model.GetInterfaces().Where(i => i.VisaName.StartsWith("TCPIP", StringComparison.InvariantCultureIgnoreCase)).ToArray().FirstOrDefault() as ModelInterfaceTcpip;
            }
        }

        /// <summary>
        /// Polls every 200 ms for statically defined TCPIP devices not yet Verified. Returns true
        /// once none remain. Returns false after 30000 ms, i.e. 150 polls, or earlier if monitoring
        /// stops. For example, if the last device verifies between the 5th and 6th poll, it returns
        /// true after about 1000 ms.
        /// </summary>
        private bool WaitForStaticDeviceVerificationSuccess()
        {
            int millisecondsLifeSpan = 0;
            const int maxWaitMilliseconds = 30000;

            if (_log != null)
            {
                _log.Message("Starting wait for static LAN devices to verify.", LogUtils.MethodName(this));
            }

            do
            {
                List<ModelDeviceTcpip> unverifiedStatic = _model.GetDevices()
                    .Where(d => d is ModelDeviceTcpip && (d as ModelDeviceTcpip).StaticallyDefined && !(d as ModelDeviceTcpip).Verified)
                    .Select(d => d as ModelDeviceTcpip).ToList();

                if (unverifiedStatic != null && unverifiedStatic.Count > 0)
                {
                    Thread.Sleep(200);
                    millisecondsLifeSpan += 200;
                    unverifiedStatic.Clear();
                }
                else
                {
                    if (_log != null)
                    {
                        _log.Message("All static LAN devices verified.", LogUtils.MethodName(this));
                    }
                    return true;
                }
            } while ((millisecondsLifeSpan < maxWaitMilliseconds) && s_monitoring);

            if (_log != null)
            {
                _log.Message("Giving up; some static LAN devices unverified.", LogUtils.MethodName(this));
            }

            return false;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Cleanup
        /// </summary>
        public void Dispose()
        {
            // Stops monitoring through the shared static flag, so disposing any instance ends
            // monitoring for all.
            this.StopMonitoringMdnsEvents();
        }

        #endregion
    }
}
