namespace Agilent.ACE2.Shared.IoAgents.IoAgentLan
{
    #region Namespaces

    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using System.Threading;
    using Connectivity.CommonOsAbstractions;
    using IO.SICL;
    using Interface_Definitions;
    using Utilities;
    #endregion

    /// <summary>
    ///  A class to modify the visible TCPIP devices if and only if they are running the VXI-11 socket protocol.
    /// The VXI-11 protocol uses a RPC call to discoer VXI-11 instruments.  When the service is running on that platform,
    /// VXI-11 instruments will show up in the LXI MDNS browser queries, but not all TCPIP peripherals.  So this class
    /// calls Pmap.DiscoverVxi11() periodically, and adds only new VXI-11 devices to the model.
    /// </summary>
    [ContractVerification(true)]
    public class Vxi11Watcher : IDisposable
    {
        // Request service used to ask for model changes
        private IRequestService _requestService;

        // class to add messages to
        private IAceLog _log;

        // The model object that pmap modifies.
        private AceModelRestricted _model;

        // An object to make ModelDevices and do the Pmap query.
        private HwConfigTcpip _config;

        /// <summary>
        /// Gets or sets the discovery time in miliseconds.  
        /// Discovery occurs after this much delay after the previous one is finished.
        /// </summary>
        public int DiscoveryTimeMs
        {
            get
            {
                return this._discoveryTimeMs;
            }

            set
            {
                if (value != this._discoveryTimeMs)
                {
                    lock (s_eventLockObject)
                    {
                        if (value <= 0)
                        {
                            this._discoveryTimeMs = -1;
                        }
                        else
                        {
                            this._discoveryTimeMs = value;
                        }

                        // If the process is running, restart the timer with the new value
                        if (s_monitoring)
                        {
                            this._watchTimer.Change(this._discoveryTimeMs, -1);
                        }
                    }
                }
            }
        }

        // Milliseconds between discoveries of VXI-11 devices
        private int _discoveryTimeMs = -1;

        // A dictionary of non-VXI-11 pmap responders
        private Dictionary<string, ModelDeviceTcpip> _nonVxiPmapResponders = new Dictionary<string, ModelDeviceTcpip>(StringComparer.OrdinalIgnoreCase);

        // Synchronizes access to the non-VXI-11 pmap responders between discovery threads
        private readonly object _respondersLock = new object();

        // The object which does the discovery query.
        private System.Threading.Timer _watchTimer;

        /// <summary>
        /// Initializes a new instance of the Vxi11Watcher class.
        /// </summary>
        /// <param name="model">The Ace Model of all the existing instruments.</param>
        /// <param name="requestService">The agent framework request service, used to ask for model changes.</param>
        /// <param name="config">An object to create the ModelDevices and do the Pmap query.</param>
        /// <param name="log">The log to add messages to.</param>
        public Vxi11Watcher(AceModelRestricted model, IRequestService requestService, HwConfigTcpip config, IAceLog log = null)
        {
            // Store the arguemnts
            this._model = model;
            this._requestService = requestService;
            this._config = config;
            this._log = log;

            this._watchTimer = new System.Threading.Timer(PollVxi11);
        }

        /// <summary>
        ///   Gets a value indicating whether or not monitoring is currently active.
        ///   True means its monitoring, false means it's not.
        /// </summary>
        public bool IsMonitoring
        {
            get
            {
                return s_monitoring;
            }
        }

        /// <summary>
        /// Starts a process described in Agilent.Tm.IO.Utilities.VISA.SICL.Pmap as "DiscoverVxi11()"
        /// which periodically checks to see if any TCPIP devices have become or ceased to be visible 
        /// to the VISA subsystem. 
        /// </summary>
        /// <param name="discoveryTimeMs"> The time in milliseconds between (1.) the end of one discovery cycle and (2.) the beginning of the next. </param>
        public virtual void StartMonitoringVxi11(int discoveryTimeMs)
        {
            if (this._log != null)
            {
                var ifce = this.GetDefaultInterface();
                if (ifce != null)
                {
                    this._log.Message(string.Format("AutoPollForDevices {0} (controls VXI-11 polling).", ifce.AutoPollForDevices), LogUtils.MethodName(this, 1));
                }
            }

            // If not monitoring already, start a timer
            lock (s_eventLockObject)
            {
                if (s_monitoring)
                {
                    return;
                }

                s_monitoring = true;
                this.DiscoveryTimeMs = discoveryTimeMs;
                this._watchTimer.Change(0, -1);
            }
        }

        /// <summary>
        /// Stops monitoring the LAN for all devices.
        /// </summary>
        public virtual void StopMonitoringVxi11()
        {
            lock (s_eventLockObject)
            {
                s_monitoring = false;
                this._watchTimer.Change(-1, -1);
            }
        }

        /// <summary>
        /// Discovers new VXI-11 devices, and sends an agent AddDevices request
        /// to each one's agent if and only if they are new modle ModelElements.
        /// </summary>
        ///  <param name="defaultTcpipIntf">The interface to make devices under.</param>
        ///  <param name="verifyNonResponders">If true, verifies devices in the model that don't Pmap-respond.</param>
        private void AddUpdateVxi11Devices(ModelInterfaceTcpip defaultTcpipIntf, bool verifyNonResponders)
        {
            if (defaultTcpipIntf != null)
            {
                ModelDeviceTcpip[] responders;
                lock (this._respondersLock)
                {
                    responders = this.FindPmapResponders(defaultTcpipIntf, this._config, this._model);
                }

                this.RequestModelUpdates(responders, this._model, this._requestService, verifyNonResponders);
            }
        }

        /// <summary>
        /// Discovers new VXI-11 devices if one of the visible interfaces has type TCPIP0
        /// </summary>
        public void DiscoverNewVxi11DevicesIfDefaultInterface(ModelInterface intf)
        {
            var defaultIntf = this.GetDefaultInterface();
            if (defaultIntf != null)
            {
                if (defaultIntf.IsEquivalent(intf))
                {
                    this.AddUpdateVxi11Devices(defaultIntf, false);
                }
            }
        }

        /// <summary>
        /// Stop the monitoring.
        /// </summary>
        public void Dispose()
        {
            this.StopMonitoringVxi11();
            this._watchTimer.Dispose();
        }

        /// <summary>
        /// Root method to poll for VXI-11 devices since they are undiscoverable via Mdnd.
        /// </summary>
        /// <param name="unusedContext">Thread pool context.</param>
        private void PollVxi11(object unusedContext)
        {
            ModelInterfaceTcpip defaultIntf = this.GetDefaultInterface();
            if (defaultIntf != null && defaultIntf.AutoPollForDevices)
            {
                AddUpdateVxi11Devices(defaultIntf, true);
            }

            lock (s_eventLockObject)
            {
                if (s_monitoring)
                {
                    this._watchTimer.Change(this.DiscoveryTimeMs, -1);
                }
            }
        }

        /// <summary>
        /// Insures that existing model devices have their "Verified" properties set properly.
        /// If a model device does not respond to Pmap, it can be verified later.
        /// </summary>
        /// <param name="devices">New devices, possibly already verified.</param>
        /// <param name="model">The model to look for matches</param>
        private void MarkInModelDevices(ModelDevice[] devices, AceModelRestricted model)
        {
            // Extract existing model devices in Tcpip interface (typically TCPIP0)
            var tulipDevices = model.GetDevices().Where(
                i => i is ModelDeviceTcpip && ((ModelDeviceTcpip)i).Protocol == Agilent.TMFramework.Connectivity.MdnsBrowser.LxiMdnsServiceType.InterfaceTypeVxi11.ToString())
                .Select(i => i as ModelDeviceTcpip).ToArray();

            // Create a dictionary associating IP address with model device
            Dictionary<string, ModelDeviceTcpip> tulipMap = new Dictionary<string, ModelDeviceTcpip>(StringComparer.OrdinalIgnoreCase);
            foreach (ModelDeviceTcpip tulipDevice in tulipDevices)
            {
                if (!tulipDevice.Failed && !tulipDevice.Deleted)
                {
                    if (!tulipMap.ContainsKey(tulipDevice.IpAddressString))
                    {
                        tulipMap.Add(tulipDevice.IpAddressString, tulipDevice);
                    }
                }
            }

            // Mark the new devices that already exist in the model as verified.
            foreach (ModelDevice pmapDevice in devices)
            {
                ModelDeviceTcpip ptcpipDevice = pmapDevice as ModelDeviceTcpip;
                if (ptcpipDevice != null && tulipMap.ContainsKey(ptcpipDevice.IpAddressString))
                {
                    // Device exists in Tcpip0, don't need to Pmap-verify
                    // a new copy.
                    pmapDevice.Verified = true;
                }
            }
        }

        /// <summary>
        /// Gathers the non-Vxi11 and sets the class list of non-Vxi11 devices.
        /// </summary>
        /// <param name="pmapResponders">The complete list of Pmap-responding devices.</param>
        private void PruneNonresponders(ModelDevice[] pmapResponders)
        {
            Dictionary<string, ModelDeviceTcpip> goodToPrune = new Dictionary<string, ModelDeviceTcpip>(StringComparer.OrdinalIgnoreCase);
            foreach (ModelDevice pmapResponder in pmapResponders)
            {
                ModelDeviceTcpip tcpipResponder = pmapResponder as ModelDeviceTcpip;
                if (tcpipResponder != null)
                {
                    if (this._nonVxiPmapResponders.ContainsKey(tcpipResponder.IpAddressString))
                    {
                        if (!goodToPrune.ContainsKey(tcpipResponder.IpAddressString))
                        {
                            goodToPrune.Add(tcpipResponder.IpAddressString, tcpipResponder);
                        }
                    }
                }
            }

            this._nonVxiPmapResponders.Clear();
            this._nonVxiPmapResponders = goodToPrune;
        }

        /// <summary>
        /// Finds the distinct responders from vxi/LXI to SICL Pmap Discovery.
        /// </summary>
        /// <param name="intf"> The ModelInterfaceTcpip to modify with these new devices.</param>
        /// <param name="hw"> The Object that does the Discovery.</param>
        /// <param name="model"> The Visible Hardware Model to look for matches in.</param>
        /// <returns> An array of distinct ModelDevices of responders to Pmap Discovery.</returns>
        protected virtual ModelDeviceTcpip[] FindPmapResponders(ModelInterface intf, HwConfigTcpip hw, AceModelRestricted model)
        {
            // Assume that LAN is already initialized.
            List<ModelDeviceTcpip> deviceList = new List<ModelDeviceTcpip>();
            if (hw == null)
            {
                return deviceList.ToArray();
            }

            hw.InitializeDll();

            ModelDevice[] pmapDevicesTmp = hw.GetAvailableDevices(intf);
            if (pmapDevicesTmp == null)
            {
                hw.UninitializeDll();
                return deviceList.ToArray();
            }

            // Look for matches in the ModelTcpip interface, mark matching devices.
            MarkInModelDevices(pmapDevicesTmp, model);

            this.PruneNonresponders(pmapDevicesTmp);

            // Gather the new ModelDevices that are not failed and set non-vxi11 failures.
            // Do so while validating.
            foreach (ModelDevice pmapDevice in pmapDevicesTmp)
            {
                ModelDeviceTcpip tcpipDevice = pmapDevice as ModelDeviceTcpip;

                // if it doesn't pmapRespond, fail it.
                if (this._nonVxiPmapResponders.ContainsKey(tcpipDevice.IpAddressString))
                {
                    tcpipDevice.Failed = true;
                    tcpipDevice.FailedReason = "No VXI-11 probe response from Pmap Candidate.";
                }
            }

            hw.UninitializeDll();

            #region Add new devices to the AddLanDevices lists, remembering new non-pmapres

            foreach (ModelDevice response in pmapDevicesTmp)
            {
                ModelDeviceTcpip oneResponse = (ModelDeviceTcpip)response;
                if (!oneResponse.Failed)
                {
                    deviceList.Add(oneResponse);
                }
                else if (!this._nonVxiPmapResponders.ContainsKey(oneResponse.IpAddressString))
                {
                    this._nonVxiPmapResponders.Add(oneResponse.IpAddressString, oneResponse);
                }
            }

            #endregion

            // return the new devices that responded to Pmap and which will present
            // problems for the UI watcher.
            return deviceList.ToArray();
        }

        /// <summary>
        /// Sorts the Model Devices of pmap responders; sends a "RequestVerify" to the new ones, verification failure for unmatched, old ones.
        /// </summary>
        /// <param name="responders"> The devices to check for changes.</param>
        /// <param name="model"> The model to look for matches in.</param>
        /// <param name="requestService"> The requestService we were given initially from the environment.</param>
        /// <param name="verifyNonResponders">If true, verifies devices that don't Pmap-respond.</param>
        private void RequestModelUpdates(ModelDeviceTcpip[] responders, AceModelRestricted model, IRequestService requestService, bool verifyNonResponders)
        {
            if (responders == null)
            {
                return;
            }

            ModelDeviceTcpip[] tulipExistingTmp;

            // Extract existing model devices in Tcpip interface (typically TCPIP0)
            tulipExistingTmp = model.GetDevices().Where(
                i => i is ModelDeviceTcpip && ((ModelDeviceTcpip)i).Protocol == Agilent.TMFramework.Connectivity.MdnsBrowser.LxiMdnsServiceType.InterfaceTypeVxi11.ToString())
                .Select(i => i as ModelDeviceTcpip).ToArray();

            // Create a dictionary associating IP address with responder device
            Dictionary<string, ModelDeviceTcpip> tulipMap = new Dictionary<string, ModelDeviceTcpip>(StringComparer.OrdinalIgnoreCase);
            foreach (ModelDeviceTcpip responder in responders)
            {
                if (!responder.Failed && !responder.Deleted)
                {
                    if (!tulipMap.ContainsKey(responder.IpAddressString))
                    {
                        tulipMap.Add(responder.IpAddressString, responder);
                    }
                }
            }

            // Mark all responders matching existing model devices for deletion.  We don't need additional copies of these devices.
            foreach (ModelDeviceTcpip tulipDevice in tulipExistingTmp)
            {
                ModelDeviceTcpip foundDevice;
                if (tulipMap.ContainsKey(tulipDevice.IpAddressString))
                {
                    foundDevice = tulipMap[tulipDevice.IpAddressString];
                    foundDevice.Deleted = true;
                }
            }

            // Now send requests for all new devices to the request service.
            foreach (ModelDeviceTcpip device in responders)
            {
                if (!device.Deleted && !device.Failed)
                {
                    requestService.RequestVerify(device);
                    if (this._log != null)
                    {
                        this._log.Message(string.Format("{0}: New VXI-11 probe response from {1}.", LogUtils.MethodName(this, 1), device));
                    }
                }
            }

            // Request verification failure for unverified non-responders
            #region failed Nonresponders
            if (verifyNonResponders)
            {
                foreach (ModelDeviceTcpip tulipDevice in tulipExistingTmp)
                {
                    if (!tulipMap.ContainsKey(tulipDevice.IpAddressString) && !tulipDevice.MDNSVerified)
                    {
                        ModelElement nonResponder = tulipDevice.MakeCopy();
                        nonResponder.Failed = true;
                        nonResponder.FailedReason = "Device did not respond to VXI-11 probe.";
                        requestService.RequestVerify(nonResponder);
                        if (this._log != null)
                        {
                            this._log.Message(string.Format("{0}: {1} did not respond to VXI-11 probe.", LogUtils.MethodName(this, 1), tulipDevice));
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Gets the default TCPIP interface: TCPIP0 if present, otherwise the first TCPIPn interface.
        /// </summary>
        /// <returns>The default TCPIP interface, or null if there is none.</returns>
        private ModelInterfaceTcpip GetDefaultInterface()
        {
            // Define the divice mapping, first by traditional TCPIP0 interface
            var intfTcpip = this._model.GetInterfaces().Where(i => i.VisaNameMatches("TCPIP0")).ToArray().FirstOrDefault() as ModelInterfaceTcpip;

            // If there is no TCPIP0, a device may be discoverable using TCPIPn
            if (intfTcpip == null)
            {
                // Redefine the divice mapping, first by traditional TCPIPn interface
                intfTcpip = this._model.GetInterfaces().Where(i => i.VisaName.StartsWith("TCPIP", StringComparison.InvariantCultureIgnoreCase)).ToArray().FirstOrDefault() as ModelInterfaceTcpip;
            }

            return intfTcpip;
        }

        /// <summary>
        /// lock object for monitoring state.  The sole purpose of this object is to synchronize access to
        /// the monitoring state and the timer.
        /// </summary>
        private static object s_eventLockObject = new object();

        /// Indicates whether monitoring is taking place or not
        protected static bool s_monitoring = false;
    }
}
