namespace Agilent.ACE2.Shared.IoAgents.IoAgentUsbRemote
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Utilities;

    /// <summary>
    /// Background task for watching events from the windows machine.
    /// </summary>
    internal class BackgroundProcessUsbRemote : IDiscoveryBackgroundProcess
    {
        /// <summary>Time between discovery calls.</summary>
        private int _discoveryTime;

        /// <summary>Interface to Server</summary>
        private Interface_Definitions.IRequestService _server;

        /// <summary>Interface to Fault manager</summary>
        private IWatcher _watcher;

        /// <summary>Sefs to inquire about the hardware configuration</summary>
        private IConfigDll _configDll;

        /// <summary>The agent this background process works for</summary>
        private IInterfaceAgent _agent;

        /// <summary>Write to a log</summary>
        private Connectivity.CommonOsAbstractions.IAceLog _log;

        public BackgroundProcessUsbRemote(
            int discoveryTime,
            Interface_Definitions.IRequestService server,
            IWatcher watcher,
            IConfigDll configDll,
            IInterfaceAgent agent,
            Connectivity.CommonOsAbstractions.IAceLog log)
        {
            _discoveryTime = discoveryTime;                 // Used for a timed discovery - not recommended unless working around an as-yet unknown timing issue
            _server = server;                               // Allow us to ask for tasks to be completed
            _watcher = watcher;                             // Create delegates to allow Fault Manager to call us and get them
            _configDll = configDll;                         // Create delegates to allow DSO to call us and get them
            _agent = agent;                                 // Here if we need further information about our agent
            _log = log;                                     // Out to a log (if configured that way)
        }

        /// <summary>
        /// Starts the background process.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token for the background process.</param>
        public void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            // Wait for events to update the state of the devices
            Task.Factory.StartNew(() => EventWatcherTask(cancellationToken));

            // Poll for device states
            Task.Factory.StartNew(() => TimedDiscovery(cancellationToken));
        }

        /// <summary>
        /// Timer Task for polling devices that don't have the means to notify about state changes.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        private void TimedDiscovery(CancellationToken cancellationToken)
        {
            if (_discoveryTime <= 0)
            {
                _discoveryTime = -1;
            }

            int tenSeconds = 10000;
            if (_discoveryTime > 0 && _discoveryTime < tenSeconds)
            {
                _discoveryTime = tenSeconds;
            }

            if (_log != null)
            {
                _log.Message(string.Format("{0} TimedDiscovery thread started - DiscoveryTime = {1} milliseconds.", LogUtils.MethodName((object)this), _discoveryTime));
            }

            while (!cancellationToken.WaitHandle.WaitOne(_discoveryTime))
            {
                var interfaceElements = GetRelevantInterfacesFromModel();
                foreach (var intf in interfaceElements)
                {
                    _server.RequestDiscovery(intf);
                }
            }

            if (_log != null)
            {
                _log.Message(string.Format("=== {0} TimedDiscovery thread finished - DiscoveryTime = {1} milliseconds.", LogUtils.MethodName((object)this), _discoveryTime));
            }
        }

        /// <summary>
        /// Watcher Task for waiting for Windows Events
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        private void EventWatcherTask(CancellationToken cancellationToken)
        {
            _watcher.WatcherEvent += Watcher_WatcherEvent;
            _watcher.Start();

            cancellationToken.WaitHandle.WaitOne();

            _watcher.Stop();
            _watcher.WatcherEvent -= Watcher_WatcherEvent;
        }

        /// <summary>
        /// Handle Windows Device Change Notifications
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void Watcher_WatcherEvent(object sender, EventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var interfacesInModel = GetRelevantInterfacesFromModel();
                    var interfacesInRegistry = _configDll.GetAvailableInterfaces();

                    ProcessDeviceChanges(interfacesInModel, interfacesInRegistry);
                }
                catch (NullReferenceException nrethrow)
                {
                    if (_log != null)
                    {
                        _log.Message(string.Format("{0} threw an exception: {1}.", LogUtils.MethodName((object)this), nrethrow.ToString()));
                    }
                }
            });
        }

        /// <summary>
        /// Compares hardware registry information to what is in the Model.
        /// </summary>
        /// <param name="interfacesInModel">The interfaces in the Model.</param>
        /// <param name="interfacesInRegistry">The interfaces in the Registry.</param>
        private void ProcessDeviceChanges(ModelInterface[] interfacesInModel, ModelInterface[] interfacesInRegistry)
        {
            foreach (var modelIntf in interfacesInModel)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("### {0} Model: RequestVerify {1}.", LogUtils.MethodName((object)this), modelIntf));
                }

                _server.RequestVerify(modelIntf);
            }

            foreach (var registryIntf in interfacesInRegistry)
            {
                if (!InterfacePresent(registryIntf, interfacesInModel))
                {
                    int delay = 0;
                    System.Threading.Thread.Sleep(delay);
                    if (_log != null)
                    {
                        _log.Message(string.Format("### {0} Registry: RequestAutoConfig {1} after {2} millisceond delay.", LogUtils.MethodName((object)this), registryIntf, delay));
                    }

                    _server.RequestAutoConfig(_agent);
                }
            }
        }

        /// <summary>
        /// Determines if an interface is present in the interface list.
        /// </summary>
        /// <param name="interfaceToCheck">The interface to check for.</param>
        /// <param name="interfaces">The list of interfaces to check in.</param>
        /// <returns>True if the interface was found in the list.  False otherwise.</returns>
        private bool InterfacePresent(ModelInterface interfaceToCheck, ModelInterface[] interfaces)
        {
            bool isPresent = false;
            foreach (var intf in interfaces)
            {
                var modelInterface1 = interfaceToCheck as ModelInterfaceUsbRemote;
                var modelInterface2 = intf as ModelInterfaceUsbRemote;
                if (modelInterface1 != null && modelInterface2 != null
                    && modelInterface1.IsEquivalent(modelInterface2))
                {
                    isPresent = true;
                    break;
                }
            }

            return isPresent;
        }

        /// <summary>
        /// Fetches UsbRemote interfaces from the model.
        /// </summary>
        /// <returns>An array of UsbRemote interfaces from the model.</returns>
        private ModelInterface[] GetRelevantInterfacesFromModel()
        {
            AceModelRestricted model = _server.RequestModel();
            ModelElement[] elements = model.GetElementsForAgent(IoAgentModuleUsbRemote.GetAgentId());

            System.Collections.Generic.List<ModelInterfaceUsbRemote> relevantInterfaces = new System.Collections.Generic.List<ModelInterfaceUsbRemote>();

            foreach (var element in elements)
            {
                ModelInterfaceUsbRemote intf = element as ModelInterfaceUsbRemote;
                if (intf != null)
                {
                    relevantInterfaces.Add(intf);
                }
            }

            return relevantInterfaces.ToArray();
        }
    }
}
