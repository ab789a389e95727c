/*
 * Runs a periodic loop on a background task that keeps the model's NI-488 GPIB interfaces in step
 * with the interfaces the config DLL reports as available. Each tick reads the
 * Ni488InterfaceAutoDetect setting. When it is on, the loop asks the server to verify every model
 * interface, and for the first available interface with no equivalent in the model it requests an
 * auto-configuration, then discovery on the matching interface in a freshly fetched model. The
 * wait between ticks is the constructor's discovery time after clamping, and cancelling the token
 * ends the loop. TimedDeviceDiscovery is a second loop of the same shape that requests device
 * discovery on interfaces with auto-polling on.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;
using System.Collections.Generic;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibNi488
{
    /// <summary>
    /// Handle interface/device discovery for the IOS GPIB
    /// </summary>
    class BackgroundProcessGpibNi488 : IDiscoveryBackgroundProcess
	{
		/// <summary>
		/// Milliseconds between discovery ticks; not readonly because the discovery loops clamp it
		/// before the first wait.
		/// </summary>
		private int _discoveryTime;
		private readonly IRequestService _server;
        private readonly IConfigDll _configDll;
        private readonly INonconfigDataManager _nonconfigDataManager;
        private readonly IInterfaceAgent _agent;
        private readonly IAceLog _log;

        public BackgroundProcessGpibNi488(int discoveryTime, IRequestService server, IConfigDll configDll, INonconfigDataManager nonconfigDataManager, IInterfaceAgent agent, IAceLog log)
		{
			_discoveryTime = discoveryTime;
			_server = server;
            _configDll = configDll;
            _nonconfigDataManager = nonconfigDataManager;
            _agent = agent;
            _log = log;
		}


        /// <summary>
        /// Returns at once; the loop runs on a task from the default scheduler until the token is
        /// cancelled, and the task is neither kept nor awaited here.
        /// </summary>
        public void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            Task.Factory.StartNew(() =>
                    {
                        TimedInterfaceDiscovery(cancellationToken);
                    }
                );
        }

        /// <summary>
        /// Run in a separate thread.
        /// </summary>
        /// <param name="cancellationToken"></param>
        private void TimedInterfaceDiscovery(CancellationToken cancellationToken)
        {
            //if discovery is on, freq can't be less than 10 secs
            const int timedDiscoveryIntervalInMs = 10000;
            // A zero or negative time becomes -1, which WaitOne treats as an infinite wait, so the
            // loop body never runs and the loop only exits on cancellation.
            if (_discoveryTime <= 0)
            {
                _discoveryTime = -1; //means no discovery
            }
            // Positive values below 10000 are raised to it: 3000 becomes 10000, while 15000 stays
            // 15000.
            if (_discoveryTime > 0 && _discoveryTime < timedDiscoveryIntervalInMs)//only set it 10 secs on backup
            {
                _discoveryTime = timedDiscoveryIntervalInMs;
            }
            if (_log != null) _log.Message(string.Format("TimedInterfaceDiscovery thread started - DiscoveryTime = {0} milliseconds.", _discoveryTime), LogUtils.MethodName(this));
            var waitHandle = cancellationToken.WaitHandle;
            //default is to run the autoconfig
            bool runAutoDetect = true;
            // Starting as the opposite of the default makes the first value read always count as a
            // change, so the initial setting gets logged.
            bool prevRunAutoDetect = !runAutoDetect;
            // WaitOne returns true once the token is cancelled, so each pass waits the discovery
            // time first and the first check comes only after one full interval.
            while (!waitHandle.WaitOne(_discoveryTime))
            {
                try
                {
                    //check the iols file for changes on ni488InterfaceAutoDetect, default is to auto detect
                    if (_nonconfigDataManager != null)
                    {
                        NonconfigData ncd = _nonconfigDataManager.GetNonconfigData();
                        if (ncd != null)
                        {
                            // A missing entry defaults to true; if the nonconfig manager or its
                            // data is null, the last value read (initially true) is kept.
                            runAutoDetect = ncd.GetIolsInfo("Ni488InterfaceAutoDetect", true); // default for getting the value from the file (Ni488 used)
                            // Logs only when the value changes, so a steady setting is not
                            // repeated every tick.
                            if (runAutoDetect != prevRunAutoDetect)
                            {
                                if (_log != null) _log.Message(string.Format("Ni488InterfaceAutoDetect = {0}", runAutoDetect), LogUtils.MethodName(this));
                                prevRunAutoDetect = runAutoDetect;
                            }
                        }
                    }
                    if (runAutoDetect)
                    {
                        //check for changes in the interfaces in the agent vs the kernel
                        var interfacesInModel = GetRelevantInterfacesFromModel();
                        var interfacesInRegistry = _configDll.GetAvailableInterfaces();
                        ProcessInterfaceChanges(interfacesInModel, interfacesInRegistry);
                    }
                }
                catch (NullReferenceException ex)
                {
                    if (_log != null) _log.Message(string.Format("{0} threw an exception: {1}.", LogUtils.MethodName(this), ex.ToString()));
                }
            }
            if (_log != null) _log.Message(string.Format("=== {0} TimedDiscovery thread finished - DiscoveryTime = {1} milliseconds.", LogUtils.MethodName(this), _discoveryTime));
        }

        /// <summary>
        /// Handle adds or deletes based on the interfaces
        /// </summary>
        /// <param name="interfacesInModel"></param>
        /// <param name="interfacesInRegistry"></param>
        private void ProcessInterfaceChanges(ModelInterface[] interfacesInModel, ModelInterface[] interfacesInRegistry)
        {
            //make sure each interface in the model is in the registry
            foreach (ModelInterface iface in interfacesInModel)
            {
                // Every interface already in the model is handed to the server for verification on
                // each tick, whether or not anything changed.
                _server.RequestVerify(iface);
            }
            foreach (ModelInterface ifaceReg in interfacesInRegistry)
            {
                //if interface not in the model, send a ConfigureIos
                if (!InterfacePresent(ifaceReg, interfacesInModel))
                {
                    if (_log != null) _log.Message(string.Format("### RequestAutoConfig for NiBoardNumber={0}", (ifaceReg as ModelInterfaceGpibNi488).NiBoardNumber), LogUtils.MethodName(this));
                    _server.RequestAutoConfig(_agent);
                    RequestDiscoveryOnNewInterface(ifaceReg);
                    // Only the first missing interface is handled per tick; any others are left
                    // for later ticks.
                    return;
                }
            }
        }

        /// <summary>
        /// After an interface has been discovered in the registry, request discovery on any devices on that interface
        /// </summary>
        /// <param name="interfaceInRegistry"></param>
        private void RequestDiscoveryOnNewInterface(ModelInterface interfaceInRegistry)
        {
            var niBoardNumber = (interfaceInRegistry as ModelInterfaceGpibNi488).NiBoardNumber;
            // The model is fetched again here, not reused from GetRelevantInterfacesFromModel, so
            // the search sees the model as it stands after the auto-config request; the first
            // interface with the same NiBoardNumber is used.
            var model = _server.RequestModel();
            var matchingInterface = model.GetInterfaces().Where(e => e is ModelInterfaceGpibNi488 && (e as ModelInterfaceGpibNi488).NiBoardNumber == niBoardNumber).Select(e => (e as ModelInterfaceGpibNi488)).FirstOrDefault();
            if (matchingInterface != null)
            {
                _server.RequestDiscovery(matchingInterface);
            }
            else
            {
                // If no interface with that board number is in the model, no discovery is
                // requested and only an error is logged.
                if (_log != null) _log.Error(string.Format("Interface with NiBoardNumber {0} not found in model", niBoardNumber), LogUtils.MethodName(this));
            }
        }

        //see if two interfaces have the same NI interface number
        private bool InterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfaces)
        {
            // True only when both the checked interface and a list entry are
            // ModelInterfaceGpibNi488 and IsEquivalent holds; an empty list or any other type
            // gives false.
            bool isPresent = false;
            foreach (ModelInterface i in interfaces)
            {
                var i1 = interfaceToCheck as ModelInterfaceGpibNi488;
                var i2 = i as ModelInterfaceGpibNi488;
                if (i1 != null && i2 != null && i1.IsEquivalent(i2))
                {
                    isPresent = true;
                    break;
                }
            }
            return isPresent;
        }

        /// <summary>
        /// Run in a separate thread.
        /// </summary>
        /// <param name="cancellationToken"></param>
        private void TimedDeviceDiscovery(CancellationToken cancellationToken)
        {
            // Uses the same clamping and wait loop as TimedInterfaceDiscovery, but on each tick it
            // requests device discovery on each of this agent's interfaces whose
            // AutoPollForDevices is on.
            string traceId = null;
            if (_log != null)
            {
                traceId = LogUtils.MethodName(this);
                _log.Message("++" + traceId);
            }
            //if discovery is on, freq can't be less than 10 secs
            const int timedDiscoveryIntervalInMs = 10000;
            if (_discoveryTime <= 0)
            {
                _discoveryTime = -1; //means no discovery
            }
            if (_discoveryTime > 0 && _discoveryTime < timedDiscoveryIntervalInMs)//only set it 10 secs on backup
            {
                _discoveryTime = timedDiscoveryIntervalInMs;
            }
            if(_log != null) _log.Message(string.Format("{0} TimedDiscovery thread started - DiscoveryTime = {1} milliseconds.", LogUtils.MethodName(this), _discoveryTime));
            // Remembers the last AutoPollForDevices value per interface between ticks so that
            // changes can be logged; entries are keyed by the ModelInterface objects the model
            // returns.
            var previousAutoPollSettingsByInterface = new Dictionary<ModelInterface, bool>();
            var waitHandle = cancellationToken.WaitHandle;
            while (!waitHandle.WaitOne(_discoveryTime))
            {
                var iFaceIds = string.Empty;
                //get a list of the GPIB interfaces
                var interfacesOfAgent = GetRelevantInterfacesFromModel();
                foreach (var iface in interfacesOfAgent)
                {
                    var previousAutoPollSetting = false;
                    var autoPoll = iface.AutoPollForDevices;
                    if (previousAutoPollSettingsByInterface.ContainsKey(iface))
                    {
                        previousAutoPollSetting = previousAutoPollSettingsByInterface[iface];
                    }
                    else
                    {
                        // On an interface's first sighting its current value is used as the
                        // previous one, so its first tick logs the initial setting instead of a
                        // change.
                        previousAutoPollSetting = iface.AutoPollForDevices;
                        if (_log != null)
                        {
                            _log.Message(string.Format("*** {0} AutoPollForDevices initially set to {1} on {2}", LogUtils.MethodName(this), autoPoll, iface.VisaInterfaceId));
                        }
                    }
                    previousAutoPollSettingsByInterface[iface] = autoPoll;
                    if (previousAutoPollSetting != autoPoll)
                    {
                        if (_log != null) _log.Message(string.Format("*** {0} AutoPollForDevices changed to {1} on {2}", LogUtils.MethodName(this), autoPoll, iface.VisaInterfaceId));
                    }
                    if (iface.AutoPollForDevices)
                    {
                        iFaceIds += string.Format(" {0}", iface);
                        // Discovery is requested again on every tick while auto-polling stays on,
                        // not only when it is switched on.
                        _server.RequestDiscovery(iface);
                    }
                }
                bool oneIn = iFaceIds != string.Empty;
            }
            if (_log != null) _log.Message(string.Format("=== {0} TimedDiscovery thread finished - DiscoveryTime = {1} milliseconds.", traceId, _discoveryTime));
        }


        /// <summary>
        /// Get interfaces for this agent from the model
        /// </summary>
        /// <returns></returns>
        private ModelInterface[] GetRelevantInterfacesFromModel()
        {
            // Takes this agent's elements from the current model and keeps only the
            // ModelInterfaceGpibNi488 ones, dropping devices and other element types; the result
            // can be empty.
            var model = _server.RequestModel();
            var allDevices = model.GetElementsForAgent(IoAgentModuleGpibNi488.GetAgentId());
            var relevantElements = new List<ModelInterfaceGpibNi488>();
            foreach (ModelElement element in allDevices)
            {
                var iface = element as ModelInterfaceGpibNi488;
                if (iface != null) relevantElements.Add(iface);
            }
            return relevantElements.ToArray();
        }
	}
}
