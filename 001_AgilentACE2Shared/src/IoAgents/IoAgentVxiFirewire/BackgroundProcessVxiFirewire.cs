/*
 * Runs two background loops for the VXI FireWire agent until a cancellation token fires. The timed
 * loop watches rsrcmgr.out files under the common application data VXI etc folder. When one has a
 * newer write time than any seen before, it asks the server to rediscover each VXI FireWire
 * interface in the model. The watcher loop handles connect and disconnect events. It asks the
 * server to verify every model interface, and it requests auto-configuration for each interface
 * from the config DLL that has no equivalent in the model. The newest file timestamp is kept in a
 * field across polls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Agilent.ACE2.Shared.Utilities;
using System.IO;
using Agilent.ACE2.CommonUtilities;



namespace Agilent.ACE2.Shared.IoAgents.IoAgentVxiFirewire
{
    /// <summary>
    /// 
    /// This class handles background discoveries of instruments in the background, one timed discovery, and
    /// another using an EventWatcher.
    /// 
    /// </summary>

    class BackgroundProcessVxiFirewire : IDiscoveryBackgroundProcess
    {
        private Interface_Definitions.IRequestService _server;
        private IWatcher _watcher;
        private IConfigDll _configDll;
        private IInterfaceAgent _agent;
        private Connectivity.CommonOsAbstractions.IAceLog _log;
        /// <summary>
        /// The constructor always overwrites this, and TimedDiscovery clamps the value before use.
        /// </summary>
        private int _discoveryTime = 10000;
        string _rsrcMgrOutFilePath;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first rsrcmgr.out file found counts as an update,
        /// and the first poll triggers discovery if any such file exists. The value only ever
        /// increases.
        /// </summary>
        DateTime _timestampOnVxiRsrcMgrOutFile;

        public BackgroundProcessVxiFirewire(int discoveryTime,
                                       Interface_Definitions.IRequestService server, IWatcher watcher,
                                       IConfigDll configDll, IInterfaceAgent agent,
                                       Connectivity.CommonOsAbstractions.IAceLog log)
        {
            _discoveryTime = discoveryTime;
            _server = server;
            _watcher = watcher;
            _configDll = configDll;
            _agent = agent;
            _log = log;
            _timestampOnVxiRsrcMgrOutFile = DateTime.MinValue;
        }

        /// <summary>
        /// Both tasks are started, and the method returns at once. The two loops do not depend on
        /// each other's order.
        /// </summary>
        public void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            // 'Event Watcher' task reacts to instrument connect/disconnect events.
            Task.Factory.StartNew(() =>
            {
                EventWatcherTask(cancellationToken);
            });

            //  discovery task periodically checks the resource manager output and requests a discovery when it changed.
            Task.Factory.StartNew(() =>
            {
                TimedDiscovery(cancellationToken);
            });
        }

        /// <summary>
        /// For each subdirectory whose path contains etc\vxi, the text after that marker is parsed
        /// as a number. For example, ...\VXI\etc\vxi1 gives 1. A non-numeric or empty suffix
        /// throws, is logged, and leaves the port at -1. Only ports above zero have their files
        /// checked. didUpdate becomes true if any rsrcmgr.out file is newer than the stored
        /// maximum.
        /// </summary>
        private void FindMostRecentTimeStamp(out bool didUpdate)
        {
            didUpdate = false;
            string methodName = null;
            if (_log != null)
            {
                methodName = LogUtils.MethodName(this);
            }

            _rsrcMgrOutFilePath = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                    @"Keysight\Keysight IO Libraries", @"VXI\etc");

            // A missing folder means no update, so the poll requests nothing.
            if (!Directory.Exists(_rsrcMgrOutFilePath)) return;
            foreach (string dir in Directory.GetDirectories(_rsrcMgrOutFilePath))
            {
                if (dir.Contains(@"etc\vxi"))
                {
                    int ndx = dir.IndexOf(@"etc\vxi");
                    if (ndx > 0)
                    {
                        ndx += @"etc\vxi".Length;
                    }
                    string portString = dir.Substring(ndx);
                    int port = -1;
                    try
                    {
                        port = Convert.ToInt32(portString);
                    }
                    catch (Exception exc)
                    {
                        if (_log != null)
                        {
                            _log.Message(string.Format("{0} problem with {1} exc:{2}",
                                methodName, dir, exc.Message));
                        }
                    }
                    if (port > 0)
                    {
                        foreach (string fileName in Directory.GetFiles(dir))
                        {
                            // This is a substring match, so any file name containing rsrcmgr.out
                            // counts.
                            if (fileName.Contains(@"rsrcmgr.out"))

                            {
                                DateTime fileWriteTimestamp = File.GetLastWriteTime(fileName);
                                if (fileWriteTimestamp > _timestampOnVxiRsrcMgrOutFile)
                                {
                                    _timestampOnVxiRsrcMgrOutFile = fileWriteTimestamp;
                                    didUpdate = true;
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The interval is normalised first. A value of zero or less becomes -1, so WaitOne waits
        /// forever and no poll runs until cancellation. Values from 1 to 9999 rise to 10000, so
        /// 3000 becomes 10000, while 20000 stays unchanged.
        /// </summary>
        private void TimedDiscovery(CancellationToken cancellationToken)
        {
            if (_discoveryTime <= 0)
            {
                _discoveryTime = -1;
            }
            int minimumAllowedBackgroundDiscover = 10000;
            if ((_discoveryTime > 0) && _discoveryTime < minimumAllowedBackgroundDiscover)
            {
                _discoveryTime = minimumAllowedBackgroundDiscover;
            }
            if (_log != null)
            {
                _log.Message(string.Format(
                "{0} TimedDiscovery thread started - DiscoveryTime = {1} milliseconds.", LogUtils.MethodName(this), _discoveryTime));
            }
            var pollWaitHandle = cancellationToken.WaitHandle;
            // WaitOne returns true only when the token is cancelled, which ends the loop. A
            // timeout returns false and runs one poll.
            while (!pollWaitHandle.WaitOne(_discoveryTime))
            {
                // TimedDiscovery
                bool didUpdate = false;
                FindMostRecentTimeStamp(out didUpdate);
                if (didUpdate)
                {
                    string updateList = string.Empty;
                    ModelInterface[] lxiInterfaces = GetRelevantInterfacesFromModel();
                    foreach (ModelInterface intf in lxiInterfaces)
                    {
                        updateList += string.Format(" {0}", intf);
                        // One discovery request is sent per VXI FireWire interface in the model.
                        // With no such interfaces, nothing is requested.
                        _server.RequestDiscovery(intf);
                    }
                }
            }

            if (_log != null)
            {
                _log.Message(string.Format(
                "=== {0} TimedDiscovery thread finished - DiscoveryTime = {1} milliseconds.", LogUtils.MethodName(this), _discoveryTime));
            }
        }

        private void EventWatcherTask(CancellationToken cancellationToken)
        {
            // This event will be triggered if an instrument connects/disconnects
            _watcher.WatcherEvent += Watcher_WatcherEvent;

            _watcher.Start();

            var pollWaitHandle = cancellationToken.WaitHandle;
            // Blocks this task's thread until cancellation. The watcher is then stopped before
            // unsubscribing.
            pollWaitHandle.WaitOne();

            _watcher.Stop();
            _watcher.WatcherEvent -= Watcher_WatcherEvent;
        }

        /// <summary>
        /// The work runs on a new task, so the watcher's thread returns at once. Only
        /// NullReferenceException is caught and logged. Other exception types are not caught here.
        /// </summary>
        private void Watcher_WatcherEvent(object sender, EventArgs e)
        {
            //inst connected/disconnected
            Task.Factory.StartNew(() =>    // make asynch call to avoid blocking this thread.
            {
                try
                {
                    ModelInterface[] interfacesInModel = GetRelevantInterfacesFromModel();
                    ModelInterface[] interfacesInRegistry = _configDll.GetAvailableInterfaces();
                    ProcessDeviceChanges(interfacesInModel, interfacesInRegistry);
                }
                catch (NullReferenceException exc)
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0} threw an exception: {1}.",
                            LogUtils.MethodName(this), exc.ToString()));
                    }
                }
            });
        }


        /// <summary>
        /// All model interfaces are verified first. After that, one auto-configuration request is
        /// sent for each config DLL interface that is missing from the model, so two missing
        /// interfaces give two requests for the same agent.
        /// </summary>
        private void ProcessDeviceChanges(ModelInterface[] interfacesInModel, ModelInterface[] interfacesInRegistry)
        {
            // request verification of each model interface
            foreach (ModelInterface intfInModel in interfacesInModel)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("### {0} Model: RequestVerify {1}.",
                    LogUtils.MethodName(this), intfInModel));
                }
                _server.RequestVerify(intfInModel);
            }

            // request auto configuration for registry interfaces which are not in the model
            foreach (ModelInterface intfInRegistry in interfacesInRegistry)
            {
                if (!InterfacePresent(intfInRegistry, interfacesInModel))
                {
                    int AveriguatorialDelayMilliseconds = 0;//We're not even using the delay.
                    // With a delay of 0, this Sleep call only yields the rest of the time slice,
                    // and the logged delay is that 0.
                    System.Threading.Thread.Sleep(AveriguatorialDelayMilliseconds);

                    if (_log != null)
                    {
                        _log.Message(string.Format("### {0} Registry: RequestAutoConfig {1} after {2} millisceond delay.",
                                    LogUtils.MethodName(this), intfInRegistry, AveriguatorialDelayMilliseconds));
                    }
                    _server.RequestAutoConfig(_agent);
                }
            }
        }

        /// <summary>
        /// A linear search that stops at the first match. Only ModelInterfaceVxiFirewire instances
        /// on both sides are compared, so other types never match, and an empty array gives false.
        /// </summary>
        private bool InterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfaces)
        {
            bool foundEquivalentInterface = false;
            foreach (ModelInterface intf in interfaces)
            {
                var lhs = interfaceToCheck as ModelInterfaceVxiFirewire;
                var rhs = intf as ModelInterfaceVxiFirewire;
                if (lhs != null && rhs != null && lhs.IsEquivalent(rhs))
                {
                    foundEquivalentInterface = true;
                    break;
                }
            }
            return foundEquivalentInterface;
        }

        private ModelInterface[] GetRelevantInterfacesFromModel()
        {    // private method to retrieve a list of VxiFirewire interfaces from our model
            // The model is fetched on each call, so each caller sees the current set of elements.
            AceModelRestricted model = _server.RequestModel();
            ModelElement[] elementsForVxiFirewireAgent = model.GetElementsForAgent(IoAgentModuleVxiFirewire.GetAgentId());
            System.Collections.Generic.List<ModelInterfaceVxiFirewire> lxiInterfaces = new System.Collections.Generic.List<ModelInterfaceVxiFirewire>();
            foreach (ModelElement element in elementsForVxiFirewireAgent)
            {
                // Elements for this agent that are not interfaces, such as devices, fail the cast
                // and are skipped.
                ModelInterfaceVxiFirewire intf = element as ModelInterfaceVxiFirewire;
                if (intf != null)
                {
                    lxiInterfaces.Add(intf);
                }
            }
            return lxiInterfaces.ToArray();
        }

    }
}
