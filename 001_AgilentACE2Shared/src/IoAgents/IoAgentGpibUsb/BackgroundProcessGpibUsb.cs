/*
 * Runs the two background loops of the USB GPIB agent once StartBackgroundProcessing is called.
 * One loop reacts to watcher events by checking the model against the interfaces the config DLL
 * reports. The other loop periodically asks the server to discover devices on each model
 * interface. Both loops read the current model from the server on each pass and stop when the
 * shared cancellation token is signalled. The timed loop remembers the last polling and mitigation
 * state of each interface, so it logs or sends mitigation messages only on a change, and it skips
 * interfaces with open sessions unless they were newly configured.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.OtherAgents;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentGpibUsb
{
    class BackgroundProcessGpibUsb : IDiscoveryBackgroundProcess
    {
        #region Constructor and member-variables
        /// <summary>
        /// This is the poll interval in milliseconds. TimedDiscovery normalizes it in place, so
        /// after that point it is either -1 or at least 10000.
        /// </summary>
        private int _discoveryTime;
        private IRequestService _server;
        private IWatcher _watcher;
        private IConfigDll _configDll;
        private IInterfaceAgent _agent;
        private IIORemoteClientFactory _ioRemoteClientFactory;
        private InternalAgentMitigationAdapter _mitigationAdapter;
        private IAceLog _log;

        public BackgroundProcessGpibUsb(int discoveryTime, IRequestService server, IWatcher watcher, IConfigDll configDll, IInterfaceAgent agent, IIORemoteClientFactory factory, InternalAgentMitigationAdapter mitigationAdapter, IAceLog log)
        {
            _discoveryTime = discoveryTime;
            _server = server;
            _watcher = watcher;
            _configDll = configDll;
            _agent = agent;
            _ioRemoteClientFactory = factory;
            _mitigationAdapter = mitigationAdapter;
            _log = log;
        }
        #endregion

        /// <summary>
        /// Both tasks are started without being awaited, and the method returns at once; cancelling
        /// the token passed here is the way to stop them.
        /// </summary>
        public void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            Task.Factory.StartNew(
                () =>
                {
                    EventWatcherTask(cancellationToken);
                }
                );
            Task.Factory.StartNew(
                () =>
                {
                    TimedDiscovery(cancellationToken);
                }
                );
        }

        #region Discovery and configuration methods
        /// <summary>
        /// Background task to timer-base discovery of devices.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <remarks>Per user selection - minimum allowed time should be 10 seconds.
        /// </remarks>
        private void TimedDiscovery(CancellationToken cancellationToken)
        {
            // A zero or negative interval becomes -1, which WaitOne treats as an infinite wait, so
            // the loop body never runs and the thread only waits for cancellation.
            if (_discoveryTime <= 0)
            {
                _discoveryTime = -1;
            }

            // enforce minimum.
            //
            const int defaultMinimumDiscoveryTime = 10000;
            // For example, 5000 is raised to 10000, while 15000 and -1 are kept.
            if (_discoveryTime > 0 && _discoveryTime < defaultMinimumDiscoveryTime)
            {
                _discoveryTime = defaultMinimumDiscoveryTime;
            }

            if( _log != null )
            {
                _log.Message(string.Format("TimedDiscovery thread started - DiscoveryTime = {0} milliseconds.", _discoveryTime), LogUtils.MethodName(this));
            }

            // Use a dictionary keyed on interface model, since they can be removed/edited/added
            // and our list of interfaces we care about will have changed instances.  Use the
            // instance from priort list interation versus a string key.
            //
            Dictionary<ModelInterface, bool> prevPollingSetting = new Dictionary<ModelInterface, bool>();
            Dictionary<ModelInterface, bool> prevMitigationSetting = new Dictionary<ModelInterface, bool>();
            const string autoScanMitigationId = "Mitigation_GpibAutoScanDisabled_Id";

            WaitHandle waitHandle = cancellationToken.WaitHandle;
            // WaitOne returns true once the token is cancelled, so each timeout runs one discovery
            // pass and cancellation ends the loop.
            while (!waitHandle.WaitOne(_discoveryTime))
            {
                string listOfInterfacesToDiscover = String.Empty;

                // The model is re-read on every pass, so interfaces added or removed since the
                // previous pass are picked up.
                ModelInterface[] interfacesInModel = GetRelevantInterfacesFromModel();
                foreach (ModelInterface iface in interfacesInModel)
                {
                    bool previousPollingValue = false;
                    bool pollingValue = iface.AutoPollForDevices;
                    if (prevPollingSetting.ContainsKey(iface))
                    {
                        previousPollingValue = prevPollingSetting[iface];
                    }
                    else
                    {
                        // The first time an interface is seen, its previous value equals its
                        // current one, so no change is logged for it.
                        previousPollingValue = iface.AutoPollForDevices;
                        if( _log != null )
                        {
                            _log.Message(String.Format("*** {0} AutoPollForDevices initially set to {1} on {2}",
                                LogUtils.MethodName(this), pollingValue, iface.VisaInterfaceId));
                        }
                    }
                    prevPollingSetting[iface] = pollingValue;

                    if (previousPollingValue != pollingValue)
                    {
                        if( _log != null )
                        {
                            _log.Message(String.Format("*** {0} AutoPollForDevices changed to {1} on {2}",
                                LogUtils.MethodName(this), pollingValue, iface.VisaInterfaceId));
                        }
                    }

                    // Check Mitigation state for AutoPoll
                    // When mitigation emitted, change polling value in the copy of interface used later for
                    // discovery, but do not change the user setting the reflects polling in homework.
                    //
                    bool mitigationValue = iface.AutoPollForDevices;
                    if (!iface.ExplicitUserAutoPollOverride)    // Don't apply mitigation if user has explicitly overridden
                    {
                        // Mitigation is evaluated only while auto-poll is on; while it is off, the
                        // stored mitigation state for the interface stays as it was.
                        if (mitigationValue)
                        {
                            // An interface with no stored state counts as not mitigated, so a
                            // mitigation that is required at the first check still sends its
                            // messages.
                            bool previousMitigationValue = false;
                            if (prevMitigationSetting.ContainsKey(iface))
                            {
                                previousMitigationValue = prevMitigationSetting[iface];
                            }
                            bool currentMitigationState = _mitigationAdapter.IsMitigationRequired(iface, autoScanMitigationId);
                            // Messages go out only on a transition: becoming required sends the
                            // mitigation messages, and no longer being required sends the revoke.
                            if (currentMitigationState != previousMitigationValue)
                            {
                                if (currentMitigationState)
                                {
                                    _mitigationAdapter.SendMitigationMessages(iface, autoScanMitigationId);
                                }
                                else
                                {
                                    _mitigationAdapter.SendMitigationRevokeMessage(iface, autoScanMitigationId);
                                }
                                if( _log != null )
                                {
                                    _log.Message(String.Format("AutoPoll mitigation for {0} now {1}.", iface.VisaName, currentMitigationState), LogUtils.MethodName(this));
                                }
                            }
                            prevMitigationSetting[iface] = currentMitigationState;

                            // Always polling is disabled; so don't discover.
                            //
                            if (currentMitigationState)
                            {
                                mitigationValue = false;
                            }
                        }
                    }

                    // At this point the value is true only when auto-poll is on and either the
                    // user override is set or no mitigation is required.
                    if (mitigationValue)
                    {
                        // The cast holds because GetRelevantInterfacesFromModel returns only
                        // ModelInterfaceGpibUsb instances.
                        ModelInterfaceGpibUsb usbIface = iface as ModelInterfaceGpibUsb;
                        // The session check runs first, and the flag is read only when sessions
                        // are open. The flag is cleared whenever discovery is requested, so a
                        // newly configured interface bypasses the session check only once.
                        if (!InterfaceHasOpenSessions(iface) || usbIface.NewlyConfigured)
                        {
                            usbIface.NewlyConfigured = false;
                            listOfInterfacesToDiscover += String.Format(" {0}", iface);
                            _server.RequestDiscovery(iface);
                        }
                    }
                }
            }
            if (_log != null)
            {
                _log.Message(string.Format("=== {0} TimedDiscovery thread finished - DiscoveryTime = {1} milliseconds.", LogUtils.MethodName(this), _discoveryTime));
            }
        }



        /// <summary>
        /// Background task to watch for device changes.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        private void EventWatcherTask(CancellationToken cancellationToken)
        {
            // The handler is attached before Start and detached after Stop. This task's thread
            // stays blocked on the token for the whole run.
            _watcher.WatcherEvent += Watcher_WatcherEvent;
            _watcher.Start();

            WaitHandle waitHandle = cancellationToken.WaitHandle;
            waitHandle.WaitOne();

            _watcher.Stop();
            _watcher.WatcherEvent -= Watcher_WatcherEvent;
        }

        private void Watcher_WatcherEvent(object sender, EventArgs e)
        {
            // Each event is handled on its own task, so overlapping events can run
            // ProcessDeviceChanges at the same time.
            Task.Factory.StartNew(
                () =>
                {
                    // Only NullReferenceException is caught and logged here; any other exception
                    // is not handled inside this task.
                    try
                    {
                        ModelInterface[] interfacesInModel = GetRelevantInterfacesFromModel();
                        ModelInterface[] interfacesInRegistry = _configDll.GetAvailableInterfaces();

                        ProcessDeviceChanges(interfacesInModel, interfacesInRegistry);
                    }
                    catch (NullReferenceException exception)
                    {
                        if( _log != null )
                        {
                            _log.Message(string.Format("{0} threw an exception: {1}.", LogUtils.MethodName(this), exception.ToString()));
                        }
                    }
                }
                );
        }

        /// <summary>
        /// Processes changes between the ACE2 model and interface changes in the Windows registry.
        /// </summary>
        /// <param name="interfacesInModel">Interfaces in the ACE2 model</param>
        /// <param name="interfacesInRegistry">Interfaces in the Windows registry.</param>
        private void ProcessDeviceChanges(ModelInterface[] interfacesInModel, ModelInterface[] interfacesInRegistry)
        {
            // Every model interface is sent for verification, whether or not it still appears in
            // the registry list.
            foreach (ModelInterface model in interfacesInModel)
            {
                if( _log != null )
                {
                    _log.Message(string.Format("### {0} Model: RequestVerify {1}.",
                        LogUtils.MethodName(this), model));
                }
                _server.RequestVerify(model);
            }

            // we wait before requesting a reconfig to give the OS a chance
            // to make sure the interface is present.
            //
            const int delayBeforeReConfigInMs = 0;
            // The first registry interface with no equivalent in the model triggers a single
            // auto-configuration of the whole agent and ends the method, so one event produces at
            // most one RequestAutoConfig.
            foreach (ModelInterface modelInRegistry in interfacesInRegistry)
            {
                if (!InterfacePresent(modelInRegistry, interfacesInModel))
                {
                    Thread.Sleep(delayBeforeReConfigInMs);
                    if (_log != null)
                    {
                        _log.Message(string.Format("### {0} Registry: RequestAutoConfig {1} after {2} millisceond delay.", LogUtils.MethodName(this), modelInRegistry, delayBeforeReConfigInMs));
                    }
                    _server.RequestAutoConfig(_agent);
                    return;
                }
            }
        }

        /// <summary>
        /// Only pairs where both sides are ModelInterfaceGpibUsb are compared with IsEquivalent. An
        /// element of any other type never matches and so counts as absent, and an empty list gives
        /// false.
        /// </summary>
        private bool InterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfaces)
        {
            bool presentInModel = false;


            foreach (ModelInterface modelInterface in interfaces)
            {
                ModelInterfaceGpibUsb thisIntf = interfaceToCheck as ModelInterfaceGpibUsb;
                ModelInterfaceGpibUsb comparableIntf = modelInterface as ModelInterfaceGpibUsb;
                if (thisIntf != null && comparableIntf != null && thisIntf.IsEquivalent(comparableIntf))
                {
                    presentInModel = true;
                    break;
                }
            }
            return presentInModel;
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Narrows the agent's model elements down to the USB GPIB interfaces and drops any other
        /// element type.
        /// </summary>
        private ModelInterface[] GetRelevantInterfacesFromModel()
        {
            AceModelRestricted model = _server.RequestModel();
            ModelElement[] interfacesInModel = model.GetElementsForAgent(IoAgentModuleGpibUsb.GetAgentId());

            List<ModelInterfaceGpibUsb> result = new List<ModelInterfaceGpibUsb>();
            foreach (ModelElement modelElement in interfacesInModel)
            {
                ModelInterfaceGpibUsb gInt = modelElement as ModelInterfaceGpibUsb;
                if (gInt != null)
                {
                    result.Add(gInt);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Does the interface have any open SICL session on it on a non-control channel?
        /// If so, we consider it in use..
        /// </summary>
        /// <param name="interfaceInModel">The interface to test</param>
        /// <returns>Whether the interface is in use by another program</returns>
        private bool InterfaceHasOpenSessions(ModelInterface interfaceInModel)
        {
            // Quick out of conditions are false.
            //
            if (!interfaceInModel.AutoDiscoverDevices)
            {
                // Interfaces without auto-discovery are reported as having no open sessions.
                return false;
            }

            // Ask SICL to see if any session are open that are not otherwise accounted for.
            //
            bool result = false;
            // Both counters stay zero if no client is available or the SICL open returns 0, which
            // makes the result false below.
            int controllerSessionCount = 0;
            int countOfSessions = 0;
            const int addressZero = 0;

            IIORemoteClient ioRemoteClient = _ioRemoteClientFactory.GetRemoteAgilentVisaClient();
            if (ioRemoteClient != null)
            {
                ioRemoteClient.SetUseAgilentVisa(true);
                int status = 0;
                int siclSessionId = ioRemoteClient.SiclOpen(interfaceInModel.SiclInterfaceId);
                const int iCmdToGetIdSicl = 41;
                const int siclIoCmdListSize = 2;
                const int gpibAddressLimit = 31;

                if (siclSessionId != 0)
                {
                    // Set our timeout; SiclClose will restore defaults.
                    status = ioRemoteClient.SiclItimeout(siclSessionId, 2000);

                    // Issue the direct command query of count of sessions on the SICL driver by address.
                    int[] siclIoCommands = new int[siclIoCmdListSize];
                    // The outer loop covers addresses 0 to 30 and the inner loop -1 to 30, so each
                    // check sends 31 × 32 = 992 commands.
                    for (int address = 0; address < gpibAddressLimit; address++)
                    {
                        for (int addrPlus1 = (-1); addrPlus1 < gpibAddressLimit; addrPlus1++)
                        {
                            // The array is passed by ref and overwritten with the reply, so both
                            // request values are set again before every call.
                            siclIoCommands[0] = address;
                            siclIoCommands[1] = addrPlus1;
                            status = ioRemoteClient.SiclIcmd(siclSessionId, iCmdToGetIdSicl, ref siclIoCommands);
                            if (status == 0)
                            {
                                // Element 0 of each successful reply adds to the total, and failed
                                // commands add nothing.
                                countOfSessions += siclIoCommands[0];
                                if (address == addressZero && addrPlus1 == (-1))
                                {
                                    // Check first the device controller at address zero with no address plus one
                                    // Counts both mine and if another application has it open, including GPIB cards.
                                    //
                                    controllerSessionCount = siclIoCommands[1];
                                }
                            }
                        }
                    }
                    status = ioRemoteClient.SiclClose(siclSessionId);
                }
            }
            const int linkCheckCount = 2;
            const int selfCheckCount = 0;

            // Any nonzero total gives true. With a total of 0, a controller count of 3 gives true
            // and a count of 2 gives false.
            result = countOfSessions > selfCheckCount || controllerSessionCount > linkCheckCount;
            return result;
        }
        #endregion
    }
}
