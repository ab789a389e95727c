using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentLan
{
    public class LanConnectionWatcher : IDisposable
    {
        private readonly IRequestService _requestService;
        private readonly IAceLog _log;
        private readonly AceModelRestricted _model;

        //Phantom Device Discovery related
        //Events are static because network-change-events are static
        private readonly ManualResetEvent _phantomWatcherStopEvent = new ManualResetEvent(false);
        private static readonly object s_eventLockObject = new object();
        protected static bool s_monitoring = false;

        public LanConnectionWatcher(AceModelRestricted model, IRequestService requestService, IAceLog log = null)
        {
            _model = model;
            _requestService = requestService;
            _log = log;
        }

        /// <summary>
        /// Start to monitor network changes
        /// </summary>
        public void StartMonitor()
        {
            lock (s_eventLockObject)
            {
                if (s_monitoring)
                {
                    return;
                }

                s_monitoring = true;
                NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
                if (_log != null)
                {
                    _log.Message("Start to monitor network availability.");
                }
            }
        }

        /// <summary>
        /// Stop monitoring for network changes
        /// </summary>
        public void StopMonitor()
        {
            lock (s_eventLockObject)
            {
                if (!s_monitoring)
                {
                    return;
                }

                s_monitoring = false;
                NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
                if (_log != null)
                {
                    _log.Message("Stop to monitor network availability.");
                }
            }
        }

        public void Dispose()
        {
            StopMonitor();
            _phantomWatcherStopEvent.Set();
        }

        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                if (_log != null)
                {
                    _log.Message("Network is enabled.");
                }

                //The IO Agent reports the LXI instruments with phantom tcpip resources after network-start-up.
                //The ACE will also auto start-up and the device discovery may trigger before network initialized.
                //ACE cannot use socket connection in such case until the network is ready.
                //ACE doesn't (yet) have a notification mechanism for IO Agent to indicate network availability.
                //To work around this, ACE needs to re-trigger TCPIP auto discovery after network connection gets back.

                //Though ACE has tcpip phantom device detection feature implemented to delete phantom devices when network disconnected,
                //there are more scenarios than network start-up that the LAN instruments are under discovery while network got disconnected.
                //And by the time network get disconnected, it is not easy to tell whether the LAN instruments are phantom or not.
                //So here I still uses the approach to poll model for LAN instruments in a timely manner.
                
                //Stop polling for phantom devices
                _phantomWatcherStopEvent.Set();

                RequestLanInstrumentsDiscovery();
            }
            else
            {
                if (_log != null)
                {
                    _log.Message("Network is disabled.");
                }

                //Start polling for phantom devices
                _phantomWatcherStopEvent.Reset();
                Thread phantomWatcherThread = new Thread(WatchForPhantomDevicesWhileDisconnected);
                phantomWatcherThread.Start();
            }
        }

        private void RequestLanInstrumentsDiscovery()
        {
            //I noticed that test.exe can actually canonicalize the IP address and boot out some redundant phantom TCPIP devices
            //But not reliable...
            //so here try to pick the phantom TCPIP devices in model and make pseudos to trigger removal once network is on.
            //It seems that the IO Agent will restore itself and report tcpip-socket resources after network is on.

            //It's possible that when the machine is disconnected from network, 
            //there is no IP address and the "InstrumentAddressStrings" will end as "TCPIP::hostname::INSTR" after canonicalization
            //and after the machine connected to network. But now the instrument is really phantomed.
            ModelElement[] tcpipInterfaces =
                _model.GetInterfacesOfVisaType(VisaInterfaceType.TCPIP);
            foreach (ModelElement tcpipInterface in tcpipInterfaces)
            {
                _requestService.RequestDiscovery(tcpipInterface);
            }
        }

        private void WatchForPhantomDevicesWhileDisconnected()
        {
            if (_log != null)
            {
                _log.Message("Starting.", LogUtils.MethodName(this));
            }

            while (!_phantomWatcherStopEvent.WaitOne(10000))
            {
                var phantomTcpipDevices = _model
                    .GetDevices()
                    .Where(d => d is ModelDeviceTcpip && !d.Failed)
                    .Select(d => d as ModelDeviceTcpip)
                    .ToList();

                foreach (var phantomDevice in phantomTcpipDevices)
                {
                    var removalDevice = phantomDevice.MakeCopy();
                    removalDevice.Failed = true;
                    removalDevice.FailedReason = "No LAN access is available.";

                    _requestService.RequestDataUpdate(
                        new WorkItem(removalDevice,
                            WorkItemIntent.NormalItemProcessing));

                    if (_log != null)
                    {
                        _log.Message(string.Format("Lan disconnected; removing {0}", removalDevice.VisaName),
                            LogUtils.MethodName());
                    }
                }
            }

            if (_log != null)
            {
                _log.Message("Stopped.", LogUtils.MethodName(this));
            }
        }
    }
}
