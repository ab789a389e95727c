/*
 * Runs the discovery server. Start registers shared instances and service types in a Unity
 * container, and wires a TPL Dataflow pipeline: auto-configured interfaces go straight to the
 * model-update stage, while discovered elements pass through an order-tracking block, verification
 * and a pairing block before they reach it. Start then loads the interface agents as Prism modules
 * and rebuilds the model from the stored configuration. Run performs the first scan and starts the
 * background processes and internal agents. Agents and API handlers feed the pipeline through the
 * IRequestService methods, and the model-update stage calls back through IInternalServerServices
 * to change the model, the aliases and the store and to publish notifications. Start must run
 * before Run or any request, because the pipeline stages and notification buffers are created
 * there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared.ACE_Service.PrivateServices;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.BusinessLogic.VisaConflictManager;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.IoAgents.IoAgentAsrl;
using Agilent.ACE2.Shared.IoAgents.IoAgentAsrlRemote;
using Agilent.ACE2.Shared.IoAgents.IoAgentGpibNi488;
using Agilent.ACE2.Shared.IoAgents.IoAgentGpibPci;
using Agilent.ACE2.Shared.IoAgents.IoAgentGpibRemote;
using Agilent.ACE2.Shared.IoAgents.IoAgentGpibUsb;
using Agilent.ACE2.Shared.IoAgents.IoAgentLan;
using Agilent.ACE2.Shared.IoAgents.IoAgentPxi;
using Agilent.ACE2.Shared.IoAgents.IoAgentRemoteIoServer;
using Agilent.ACE2.Shared.IoAgents.IoAgentSdi;
using Agilent.ACE2.Shared.IoAgents.IoAgentUsb;
using Agilent.ACE2.Shared.IoAgents.IoAgentUsbRemote;
using Agilent.ACE2.Shared.IoAgents.IoAgentVxi11Server;
using Agilent.ACE2.Shared.IoAgents.IoAgentVxiFirewire;
using Agilent.ACE2.Shared.Kingfisher;
using Agilent.ACE2.Shared.OtherAgents;
using Agilent.ACE2.Shared.OtherAgents.IVI_Drivers;
using Agilent.ACE2.Shared.RemoteAPI;
using Agilent.ACE2.Shared.Utilities;
using Agilent.Tlo.Kf.Comm;
using Connectivity.CommonOsAbstractions;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;

namespace Agilent.ACE2.Shared.ACE_Service
{
    /// <summary>
    /// The discovery server: the Unity container with the services part 001 resolves, the interface agents, the model
    /// and the SQLite store, and the pipeline auto-configuration → model update, discovery → verify → model update. It is the
    /// IRequestService the agents ask for work and the IInternalServerServices the model-update stage commits through.
    /// </summary>
    public class AceServer : IRequestService, IInternalServerServices, IDisposable
    {
        /// <summary>
        /// The longest time WaitUntilDone polls a tracker: 60000 ms is one minute, after which a
        /// scan or auto-configuration continues even if work is still outstanding.
        /// </summary>
        private const int ScanWaitMs = 60000;
        /// <summary>
        /// Passed to both notification buffers as their buffering interval in milliseconds.
        /// </summary>
        private const int NotificationBufferMs = 100;

        private readonly AppConfig _settings;
        private readonly IAceLog _log;
        /// <summary>
        /// Holds every shared service and agent. Agents register their services here under their
        /// own names, which ResolveAgent looks up.
        /// </summary>
        private readonly IUnityContainer _container = new UnityContainer();
        /// <summary>
        /// The single model instance, registered under both AceModel and AceModelRestricted so that
        /// every resolver sees the same elements.
        /// </summary>
        private readonly AceModel _model = new AceModel();
        private readonly VisaAliases _aliases = new VisaAliases();
        private readonly LUManager _luManager = new LUManager();
        /// <summary>
        /// VISA and SICL interface ids are tracked by separate managers. LoadDataStore reserves the
        /// stored ids in each, and Register exposes them under distinct names.
        /// </summary>
        private readonly InterfaceIdManager _visaIdManager = new InterfaceIdManager();
        private readonly InterfaceIdManager _siclIdManager = new InterfaceIdManager();
        /// <summary>
        /// Shared by every auto-configuration request, so a wait started by one request also waits
        /// for markers added by any other request running at the same time.
        /// </summary>
        private readonly RequestTracker _autoConfigTracker = new RequestTracker();
        /// <summary>
        /// Handed to each pipeline processor, background process and internal agent. Dispose
        /// cancels it, and WaitUntilDone stops polling once it is cancelled.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// Held for the whole of Scan through Monitor.TryEnter, so that at most one full scan runs
        /// at a time.
        /// </summary>
        private readonly object _scanLock = new object();
        /// <summary>
        /// Filled once in LoadAgents. Reads and writes lock the list itself.
        /// </summary>
        private readonly List<IBasicAgent> _agents = new List<IBasicAgent>();
        /// <summary>
        /// The pipeline stages and notification buffers below stay null until Start creates them.
        /// </summary>
        private AutoConfigProcessor _autoConfig;
        private DoDiscoveryProcessor _discovery;
        private DoVerifyProcessor _verify;
        private TransformBlock<WorkItem, WorkItem> _toVerify;
        private DoModelUpdateProcessor _update;
        private BufferAceNotifications _aceNotifications;
        private BufferPublicApiNotification _publicNotifications;

        public AceServer(AppConfig settings, IAceLog log)
        {
            _settings = settings;
            _log = log;
        }

        public AppConfig Settings
        {
            get { return _settings; }
        }

        public AceModel Model
        {
            get { return _model; }
        }

        public CancellationToken Cancellation
        {
            get { return _cancel.Token; }
        }

        /// <summary>The interface agents loaded, the custom (SDI) agents included.</summary>
        public IEnumerable<IBasicAgent> Agents
        {
            // Returns a copy, so the lock is held only while copying and callers can enumerate
            // freely.
            get { lock (_agents) return _agents.ToArray(); }
        }

        /// <summary>
        /// Registers the services, loads and initializes the agents, reads the store into the model and starts the
        /// pipeline. The first scan and the background processes are started by Run.
        /// </summary>
        public void Start()
        {
            // Must come first: the processors, the notification buffers and the agent modules all
            // resolve services from the container.
            Register();

            var scheduler = TaskScheduler.Default;
            _autoConfig = new AutoConfigProcessor(_cancel.Token, scheduler, _model, _autoConfigTracker, _log);
            _discovery = new DoDiscoveryProcessor(_cancel.Token, scheduler, _container);
            _verify = new DoVerifyProcessor(_cancel.Token, scheduler, _container, _model);
            // The model is passed for two separate parameters; this server supplies the
            // IInternalServerServices callbacks that the update stage commits through.
            _update = new DoModelUpdateProcessor(_cancel.Token, scheduler, _model, _model, this, _log);
            // Auto-configured interfaces go straight into the model; what discovery finds is verified first.
            _autoConfig.ProcessingBlock.LinkTo(_update.ProcessingBlock);
            // Verification keeps the order of its work, so each result (null when the agent drops the element) pairs
            // with the work sent in; a dropped element is released from its tracker here.
            var sent = new ConcurrentQueue<WorkItem>();
            // Records each work item in the order it enters verification, so the pairing block can
            // recover the input that produced each output.
            _toVerify = new TransformBlock<WorkItem, WorkItem>(w => { sent.Enqueue(w); return w; });
            var verified = new TransformBlock<WorkItem, WorkItem>(w =>
            {
                WorkItem work;
                // Exactly one queued input is taken for every output. Only a null output whose
                // input carries a tracker releases that element. For example, if a scan posts
                // three interfaces and the agent drops one, that entry is removed here, so
                // WaitUntilDone can see the tracker empty.
                if (sent.TryDequeue(out work) && w == null && work != null && work.Tracker != null)
                {
                    work.Tracker.RemoveTracking(work.Element);
                }
                return w;
            });
            // These links pass no DataflowLinkOptions, so completion is not propagated from block
            // to block.
            _discovery.ProcessingBlock.LinkTo(_toVerify);
            // RequestVerify posts to _toVerify directly, so manually added elements also pass
            // through the ordering queue and stay aligned with discovery output.
            _toVerify.LinkTo(_verify.ProcessingBlock);
            _verify.ProcessingBlock.LinkTo(verified);
            verified.LinkTo(_update.ProcessingBlock);

            // Both buffers publish through the one publisher, which has a container-controlled
            // lifetime.
            var publisher = _container.Resolve<IPublishApiNotification>();
            _aceNotifications = new BufferAceNotifications(publisher, NotificationBufferMs);
            _publicNotifications = new BufferPublicApiNotification(publisher, NotificationBufferMs, _aliases, _container.Resolve<IFavoriteSettings>());

            // Agents are loaded before the store is read, because each stored record is rebuilt by
            // the agent that claims it.
            LoadAgents();
            LoadDataStore();
        }

        /// <summary>The first scan (auto-configuration, discovery, verify), then the agents' background processes.</summary>
        public void Run()
        {
            // Runs synchronously, so background processes start only after the first scan returns,
            // whether it finished or timed out.
            Scan(null);
            // A background process that throws on start is logged and skipped, so the others still
            // start.
            foreach (var process in _container.ResolveAll<IDiscoveryBackgroundProcess>())
            {
                try
                {
                    process.StartBackgroundProcessing(_cancel.Token);
                }
                catch (Exception e)
                {
                    _log.Error(string.Format("Background process {0} did not start:\n{1}", process.GetType().Name, e), "AceServer.Run");
                }
            }
            // Each internal agent is initialized and then started; an exception skips only that
            // agent.
            foreach (IInternalAgent agent in InternalAgents())
            {
                try
                {
                    agent.Initialize();
                    agent.StartBackgroundProcessing(_cancel.Token);
                }
                catch (Exception e)
                {
                    _log.Error(string.Format("Internal agent {0} did not start:\n{1}", agent.GetType().Name, e), "AceServer.Run");
                }
            }
        }

        public void Dispose()
        {
            // Cancelling the shared token is the whole shutdown; the stages, the waits and the
            // background work observe it.
            _cancel.Cancel();
        }

        #region container and agents

        private void Register()
        {
            // The settings, the log and this server are registered as fixed instances. This server
            // answers both the request and the internal-service interfaces.
            _container.RegisterInstance<IAppConfig>(_settings);
            _container.RegisterInstance<IAceLog>(_log);
            _container.RegisterInstance<IRequestService>(this);
            _container.RegisterInstance<IInternalServerServices>(this);
            _container.RegisterInstance<AceModelRestricted>(_model);
            _container.RegisterInstance<AceModel>(_model);
            _container.RegisterInstance<LUManager>(_luManager);
            // Both managers share one type, so they are told apart by registration name.
            _container.RegisterInstance<InterfaceIdManager>("VISAInterfaceIds", _visaIdManager);
            _container.RegisterInstance<InterfaceIdManager>("SICLInterfaceIds", _siclIdManager);

            // Every caller disposes the store it resolves, and disposing closes the connection: one per Resolve.
            _container.RegisterType<IPersistedDataAccess, SQLitePersistedDataAccess>(new TransientLifetimeManager());
            // The registry store keeps the favourites too; the configuration stays in SQLite.
            _container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>(new ContainerControlledLifetimeManager());
            // With a container-controlled lifetime, one manager is created per container and
            // reused by every Resolve.
            _container.RegisterType<IConfigDataManager, ConfigDataManagerSqlite>(new ContainerControlledLifetimeManager());

            _container.RegisterType<IPublishApiNotification, PublishKingfisherNotification>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IFavoriteSettings, FavoriteSettings>(new ContainerControlledLifetimeManager());
            // Transient: each Resolve creates a new watcher.
            _container.RegisterType<IWatcher, RegistryWatcher>(new TransientLifetimeManager());
            _container.RegisterType<IIORemoteClientFactory, IORemoteClientFactory>(new TransientLifetimeManager());
            _container.RegisterType<IFindRemoteInterfaces, FindRemoteInterfaces>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IVisaConflictMgrData, VisaConflictMgrData>(new TransientLifetimeManager());
            _container.RegisterType<IVxiFirewireBusiness, VxiFirewireBusiness>(new TransientLifetimeManager());

            _container.RegisterType<InternalAgentInstrumentInfo>(new ContainerControlledLifetimeManager());
            _container.RegisterType<InternalAgentMitigationAdapter>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IInstalledIviDrivers<IviDriverRecord>, InstalledIviDrivers>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IInstalledIviDrivers<SfpInfo>, InstalledSfpDrivers>(new ContainerControlledLifetimeManager());
            _container.RegisterType<InternalAgentIviDrivers>(new ContainerControlledLifetimeManager());
            _container.RegisterType<DriverDownloadAvailableController>(new ContainerControlledLifetimeManager());
            // This mapping has no lifetime manager and resolves to the concrete type, which is
            // registered above as a singleton, so both the interface and the class give the same
            // instance.
            _container.RegisterType<IDriverDownloadAvailableController, DriverDownloadAvailableController>();
            // The injection constructor fixes which constructor Unity uses. The first three
            // arguments are resolved from the container, and the installed version from the
            // settings is passed as a literal value.
            _container.RegisterType<IolsVersionUpdateController>(new ContainerControlledLifetimeManager(),
                new InjectionConstructor(typeof(INonconfigDataManager), typeof(IAceLog), typeof(IDeviceIoConfig), _settings.IolsInstalledVersion));
            _container.RegisterType<IIolsVersionUpdateController, IolsVersionUpdateController>();

            // The web look-ups read their address from the stored settings; here it comes from the server's settings file.
            // The registry store reads nothing from a root without keys; an installation has its drivers' parameter lists.
            using (var root = new IoRegistry())
            {
                // Creates the Params key and releases its handle at once, so the registry store
                // has a key to read.
                root.CreateSubKey("Params").Dispose();
            }
            // Resolved only after all registrations exist. The web addresses from the settings
            // overwrite the stored ones on every start.
            var nonconfigDataManager = _container.Resolve<INonconfigDataManager>();
            var nonconfigData = nonconfigDataManager.GetNonconfigData();
            nonconfigData.AddIolsInfo("DriverUpdateWebUrl", _settings.DriverUpdateWebUrl);
            nonconfigData.AddIolsInfo("IolsUpdateWebUrl", _settings.IolsUpdateWebUrl);
            nonconfigDataManager.SaveNonconfigData(nonconfigData);

            // Every driver-list change is published under DriverUpdates. The publisher is resolved
            // on each call; it is a singleton, so this gives the same instance.
            _container.Resolve<InternalAgentIviDrivers>().DriverUpdateAction = (iviDrivers, sfpDrivers) =>
                _container.Resolve<IPublishApiNotification>().PublishThis("DriverUpdates", ApiDataRepresentation.IviDriversToArgMap(iviDrivers, sfpDrivers));
        }

        /// <summary>
        /// An iterator, so each agent is resolved only when Run enumerates it. All five are
        /// container singletons, so these are the same instances the API handlers resolve.
        /// </summary>
        private IEnumerable<IInternalAgent> InternalAgents()
        {
            yield return _container.Resolve<InternalAgentInstrumentInfo>();
            yield return _container.Resolve<InternalAgentMitigationAdapter>();
            yield return _container.Resolve<InternalAgentIviDrivers>();
            yield return _container.Resolve<DriverDownloadAvailableController>();
            yield return _container.Resolve<IolsVersionUpdateController>();
        }

        /// <summary>Creates the interface agents (Prism modules), lets each register itself, then loads the custom agents.</summary>
        private void LoadAgents()
        {
            // Only construction happens here; each module registers its services when Initialize
            // is called.
            var modules = new IModule[]
            {
                new IoAgentModuleAsrl(_container),
                new IoAgentModuleAsrlRemote(_container),
                new IoAgentModuleGpibNi488(_container),
                new IoAgentModuleGpibPci(_container),
                new IoAgentModuleGpibRemote(_container),
                new IoAgentModuleGpibUsb(_container),
                new IoAgentModuleTcpip(_container),
                new IoAgentModulePxi(_container),
                new IoAgentModuleRemoteIoServer(_container),
                new IoAgentModuleUsb(_container),
                new IoAgentModuleUsbRemote(_container),
                new IoAgentModuleVxi11Server(_container),
                new IoAgentModuleVxiFirewire(_container),
            };
            // A module that throws during Initialize is logged, and the remaining modules still
            // load.
            foreach (IModule module in modules)
            {
                try
                {
                    module.Initialize();
                }
                catch (Exception e)
                {
                    _log.Error(string.Format("Agent {0} did not initialize:\n{1}", module.GetType().Name, e), "AceServer.LoadAgents");
                }
            }
            // The custom agents are looked for in CustomIoAgents beside the program.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Runs after the built-in modules, so the custom agents register into the same
            // container and appear in the agent list.
            IoAgentSdiLoader.LoadAndInitCustomAgents(_container);

            lock (_agents)
            {
                // Unity's ResolveAll returns only named registrations, so only agents registered
                // under a name are listed.
                _agents.AddRange(_container.ResolveAll<IBasicAgent>());
            }
            _log.Message(string.Format("Agents loaded: {0}", string.Join(", ", Agents.Select(a => a.AgentId))), "AceServer.LoadAgents");
        }

        /// <summary>The named agent's service of that type; null when the agent offers none.</summary>
        public T ResolveAgent<T>(string agentName) where T : class
        {
            // Checking IsRegistered first avoids a resolution exception: an empty name, or an
            // agent that offers no such service, gives null.
            if (string.IsNullOrEmpty(agentName) || !_container.IsRegistered<T>(agentName))
            {
                return null;
            }
            return _container.Resolve<T>(agentName);
        }

        /// <summary>The services of that type the loaded agents offer.</summary>
        public IEnumerable<T> ResolveAgents<T>() where T : class
        {
            // Asks each loaded agent by its AgentId and drops the nulls. Distinct removes repeats
            // when agents share one service instance.
            return Agents.Select(a => ResolveAgent<T>(a.AgentId)).Where(s => s != null).Distinct();
        }

        public IUnityContainer Container
        {
            get { return _container; }
        }

        #endregion

        #region the data store

        private IConfigDataManager ConfigDataManager
        {
            // Resolved on each access; it is a singleton, so every access gives the same manager.
            get { return _container.Resolve<IConfigDataManager>(); }
        }

        /// <summary>The interfaces, devices and aliases kept in the store become the starting model.</summary>
        private void LoadDataStore()
        {
            ConfigData data = ConfigDataManager.GetConfigData();
            var agents = ResolveAgents<IInterfaceAgent>().ToList();
            foreach (InterfaceDataRecord record in data.AllInterfaces())
            {
                // The agent named in the record is preferred, and any agent that claims the record
                // is used only when no such agent exists. A named agent is still asked
                // CanReconstituteThis, so if it declines, the record is skipped instead of being
                // handed to another agent.
                IInterfaceAgent agent = ResolveAgent<IInterfaceAgent>(record.AgentName) ?? agents.FirstOrDefault(a => a.CanReconstituteThis(record));
                ModelInterface intf = agent != null && agent.CanReconstituteThis(record) ? agent.ReconstituteInterface(record) : null;
                if (intf == null)
                {
                    _log.Message(string.Format("No agent takes the stored interface {0}", record.Key), "AceServer.LoadDataStore");
                    continue;
                }
                intf.FromDataStore = true;
                // The stored LogicalUnit and interface ids are reserved in the managers before any
                // discovery runs.
                _luManager.ReserveLu(intf.LogicalUnit);
                _visaIdManager.ReserveInterfaceId(intf.VisaInterfaceId);
                _siclIdManager.ReserveInterfaceId(intf.SiclInterfaceId);
                _model.AddElement(intf);
            }
            foreach (DeviceDataRecord record in data.AllDevices())
            {
                IInterfaceAgent agent = ResolveAgent<IInterfaceAgent>(record.AgentName) ?? agents.FirstOrDefault(a => a.CanReconstituteThis(record));
                ModelDevice device = agent != null && agent.CanReconstituteThis(record) ? agent.ReconstituteDevice(record) : null;
                if (device == null)
                {
                    _log.Message(string.Format("No agent takes the stored device {0}", record.Key), "AceServer.LoadDataStore");
                    continue;
                }
                device.FromDataStore = true;
                // Interfaces were added to the model in the first loop, so the parent lookup can
                // find a restored interface for each device.
                device.Parent = _model.GetParent(device.ParentId);
                _model.AddElement(device);
            }
            foreach (AliasDataRecord record in data.AllAliases())
            {
                _aliases.AddVisaAlias(ModelVisaAlias.ReconstituteVisaAlias(record));
            }
            // Logs the element count of the model, which includes interfaces and devices, together
            // with the alias count.
            _log.Message(string.Format("Store {0}: {1} elements, {2} aliases", _settings.DataStorePath, _model.Count, _aliases.GetVisaAliases().Length), "AceServer.LoadDataStore");
        }

        /// <summary>
        /// Asks the element's own agent for a record. An unknown agent, or a null record, gives an
        /// empty ConfigData, which is still passed on to the store.
        /// </summary>
        private ConfigData Representation(ModelElement element)
        {
            var data = new ConfigData();
            IInterfaceAgent agent = ResolveAgent<IInterfaceAgent>(element.AgentName);
            if (agent == null)
            {
                return data;
            }
            if (element is ModelInterface)
            {
                InterfaceDataRecord record = agent.CreateInterfaceRepresentation((ModelInterface)element);
                if (record != null)
                {
                    data.AddInterface(record.Key, record);
                }
            }
            else if (element is ModelDevice)
            {
                DeviceDataRecord record = agent.CreateDeviceRepresentation((ModelDevice)element);
                if (record != null)
                {
                    data.AddDevice(record.Key, record);
                }
            }
            return data;
        }

        private static ConfigData Representation(ModelVisaAlias alias)
        {
            var data = new ConfigData();
            data.AddAlias(alias.Name, ModelVisaAlias.CreateDeviceRepresentation(alias));
            return data;
        }

        #endregion

        #region scans

        /// <summary>
        /// One full pass: the agents' pre-refresh, auto-configuration of every agent, then discovery below every interface
        /// (the custom agents' included; each result verified and merged into the model). A scan asked for while another
        /// runs is refused (the acknowledgment is indeterminate).
        /// </summary>
        public void Scan(AcknowledgmentRequest ack)
        {
            // TryEnter without a timeout: a second caller returns at once instead of queuing
            // behind the running scan.
            if (!Monitor.TryEnter(_scanLock))
            {
                if (ack != null)
                {
                    ack.OperationIndeterminate();
                    PublishAcknowledgment(ack);
                }
                return;
            }
            try
            {
                // A failing pre-refresh is logged and the remaining agents still run.
                foreach (IPreRefresh agent in ResolveAgents<IPreRefresh>())
                {
                    try
                    {
                        agent.DoPreRefresh(_model);
                    }
                    catch (Exception e)
                    {
                        _log.Error("Pre-refresh failed:\n" + e, "AceServer.Scan");
                    }
                }
                // Agents are posted in ascending AutoConfigurePriority. Wait blocks this thread
                // until the shared tracker empties, the minute runs out or the token is cancelled.
                AutoConfigure(ResolveAgents<IInterfaceAgent>().OrderBy(a => a.AutoConfigurePriority)).Wait();

                // A fresh tracker for each scan, so this wait covers only the interfaces posted
                // here.
                var tracker = new RequestTracker();
                foreach (ModelElement intf in _model.GetInterfaces())
                {
                    // Tracking is added before posting, so the tracker can't be seen empty before
                    // the work is queued.
                    tracker.AddTracking(intf);
                    _discovery.ProcessingBlock.Post(new WorkItem(intf, WorkItemIntent.NormalItemProcessing, tracker));
                }
                // The acknowledgment reports success once the wait returns, including when it
                // ended by timeout or cancellation.
                WaitUntilDone(tracker);
                if (ack != null)
                {
                    ack.OperationSucceeded();
                    PublishAcknowledgment(ack);
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from the auto-configuration task, fails the
                // acknowledgment; the lock is still released in finally.
                _log.Error("Scan failed:\n" + e, "AceServer.Scan");
                if (ack != null)
                {
                    ack.OperationFailed();
                    PublishAcknowledgment(ack);
                }
            }
            finally
            {
                Monitor.Exit(_scanLock);
            }
        }

        /// <summary>Auto-configures the agents; the task ends when their new interfaces are in the model and gives them.</summary>
        private Task<List<ModelElement>> AutoConfigure(IEnumerable<IInterfaceAgent> agents)
        {
            // Snapshot of existing interface ids. The result then lists only interfaces that
            // appeared during this wait and belong to the agents passed in. For example, with ids
            // {A, B} before, and A, B and C after, where C comes from agent X, a call for X
            // returns [C].
            var before = new HashSet<string>(_model.GetInterfaces().Select(i => i.PersistentId));
            var names = new HashSet<string>();
            foreach (IInterfaceAgent agent in agents)
            {
                names.Add(agent.AgentName);
                // The marker is added before posting, so the wait cannot end before this agent's
                // work is queued.
                _autoConfigTracker.AddTracking(AutoConfigProcessor.Marker(agent));
                _autoConfig.ProcessingBlock.Post(agent);
            }
            // The wait runs on a thread-pool task, so RequestAutoConfig does not block its caller;
            // Scan waits on the task explicitly.
            return Task.Run(() =>
            {
                WaitUntilDone(_autoConfigTracker);
                return _model.GetInterfaces().Where(i => !before.Contains(i.PersistentId) && names.Contains(i.AgentName)).ToList();
            });
        }

        private void WaitUntilDone(RequestTracker tracker)
        {
            // Deadline in UTC, so clock changes for daylight time don't stretch or cut the wait.
            var deadline = DateTime.UtcNow.AddMilliseconds(ScanWaitMs);
            while (!tracker.IsEmpty && DateTime.UtcNow < deadline && !_cancel.IsCancellationRequested)
            {
                // Polls every 20 ms.
                Thread.Sleep(20);
            }
        }

        #endregion

        #region IRequestService

        public void RequestAutoConfig(IInterfaceAgent agent)
        {
            // Each new interface gets a discovery request once it is in the model.
            // OnlyOnRanToCompletion skips the continuation if the task faulted or was cancelled.
            AutoConfigure(new[] { agent }).ContinueWith(t =>
            {
                foreach (ModelElement intf in t.Result)
                {
                    RequestDiscovery(intf);
                }
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public void RequestDiscovery(ModelElement element)
        {
            RequestDiscovery(new WorkItem(element, WorkItemIntent.NormalItemProcessing));
        }

        public void RequestDiscovery(WorkItem work)
        {
            // Enters at discovery; the links made in Start carry the result through verification
            // to the model update.
            _discovery.ProcessingBlock.Post(work);
        }

        public void RequestVerify(ModelElement element)
        {
            RequestVerify(new WorkItem(element, WorkItemIntent.NormalItemProcessing));
        }

        /// <summary>Verifies the work's element and merges the result into the model.</summary>
        public void RequestVerify(WorkItem work)
        {
            // Enters at the ordering block instead of the verify processor, so the pairing with
            // dropped elements stays aligned.
            _toVerify.Post(work);
        }

        public void RequestDataUpdate(WorkItem item)
        {
            // Skips discovery and verification and goes straight to the model-update stage.
            _update.ProcessingBlock.Post(item);
        }

        public void RequestNonTraditionalDiscovery()
        {
            foreach (INonTraditionalAgent agent in ResolveAgents<INonTraditionalAgent>())
            {
                // Work with a null element that carries the agent itself instead.
                RequestDiscovery(new WorkItem(null, WorkItemIntent.NormalItemProcessing, agent as IBasicAgent));
            }
        }

        public IUnityContainer RequestContainer()
        {
            return _container;
        }

        public AceModelRestricted RequestModel()
        {
            return _model;
        }

        public void RequestPublishServerMessage(MessageRecord record)
        {
            // Agent messages are published on the AgentAnnouncements topic.
            _container.Resolve<IPublishApiNotification>().PublishThis("AgentAnnouncements", ApiDataRepresentation.GenerateAdvertisedMessage(record));
        }

        public string GetVisaAddressByAliasName(string alias)
        {
            ModelVisaAlias found = _aliases.GetVisaAliasByAliasName(alias);
            return found == null ? null : found.VisaTarget;
        }

        public bool UpdateVisaAlias(ModelDevice beforeUpdate, ModelDevice afterUpdate)
        {
            // Aliases that pointed at the device's old VISA name or SICL address are re-targeted,
            // and each changed alias is rewritten in the store. Returns true when at least one
            // alias changed.
            List<ModelVisaAlias> updated = _aliases.UpdateAliasTargets(beforeUpdate.VisaName, beforeUpdate.SiclAddress, afterUpdate);
            foreach (ModelVisaAlias alias in updated)
            {
                UpdateVisaAliasInDataStore(alias);
            }
            return updated.Count > 0;
        }

        public VisaAliases GetVisaAliases()
        {
            return _aliases;
        }

        #endregion

        #region IInternalServerServices

        public void AddNewElementToModel(ModelElement element)
        {
            _model.AddElement(element);
        }

        public AceModel DeleteElementFromModel(ModelElement element)
        {
            // A fresh model collects what DeleteElement removes, so the caller can delete those
            // elements from the store and send notifications.
            var removed = new AceModel();
            _model.DeleteElement(element, removed);
            return removed;
        }

        public ModelVisaAlias[] DeleteVisaAliases(ModelElement element)
        {
            // Every alias that targets the element's VISA name is removed from memory and from the
            // store, and the array is returned to the caller.
            ModelVisaAlias[] deleted = _aliases.GetAliasesByVisaName(element.VisaName);
            foreach (ModelVisaAlias alias in deleted)
            {
                _aliases.DeleteVisaAlias(alias);
                DeleteVisaAliasFromDataStore(alias);
            }
            return deleted;
        }

        public void AddVisaAliasToDataStore(ModelVisaAlias alias)
        {
            ConfigDataManager.AddConfigData(Representation(alias));
        }

        public void DeleteVisaAliasFromDataStore(ModelVisaAlias alias)
        {
            ConfigDataManager.DeleteConfigElement(alias.PersistentId);
        }

        public void UpdateVisaAliasInDataStore(ModelVisaAlias alias)
        {
            ConfigDataManager.UpdateConfigData(Representation(alias));
        }

        public bool UpdateElementInModel(ModelElement element)
        {
            // An element that matches neither by identity nor by equivalence is not added; the
            // method reports false instead.
            if (_model.FindElement(element) == null && _model.FindEquivalentElement(element) == null)
            {
                return false;
            }
            _model.ReplaceElement(element);
            // The children keep pointing at the element they belong to.
            foreach (ModelElement child in _model.GetChildren(element))
            {
                // The children are pointed at the replacing instance; otherwise they would still
                // reference the replaced object.
                child.Parent = element;
            }
            return true;
        }

        public void AddNewElementToDataStore(ModelElement element)
        {
            ConfigDataManager.AddConfigData(Representation(element));
        }

        public void DeleteElementFromDataStore(ModelElement element)
        {
            ConfigDataManager.DeleteConfigElement(element.PersistentId);
        }

        public void DeleteElementFromDataStore(AceModel model)
        {
            // Deletes every element that a DeleteElementFromModel call collected, one store call
            // each.
            foreach (ModelElement element in model.GetAllElements())
            {
                DeleteElementFromDataStore(element);
            }
        }

        public void UpdateElementInDataStore(ModelElement element)
        {
            ConfigDataManager.UpdateConfigData(Representation(element));
        }

        public void PublishUpdateToPublicApi(ModelElement element, MergeAction change)
        {
            // Chassis and interfaces are left out of the public notifications; only other device
            // elements are buffered there.
            if (element is ModelDevice && !(element is ModelChassis))
            {
                _publicNotifications.DeviceNotification(element);
            }
        }

        public void PublishUpdateToAceApi(ModelElement element, MergeAction change)
        {
            // Chassis is tested before ModelDevice, so a chassis always gets the chassis
            // representation.
            if (element is ModelChassis)
            {
                _aceNotifications.ChassisNotification(ApiDataRepresentation.MakeSingleAceChassisRepresentation((ModelChassis)element, change));
            }
            else if (element is ModelDevice)
            {
                // The instrument representation includes the current aliases, so clients see the
                // aliases that target the device.
                _aceNotifications.DeviceNotification(ApiDataRepresentation.MakeSingleAceInstrumentRepresentation((ModelDevice)element, change, _aliases.GetVisaAliases()));
            }
            else if (element is ModelInterface)
            {
                _aceNotifications.InterfaceNotification(ApiDataRepresentation.MakeSingleAceInterfaceRepresentation(element, change));
            }
        }

        public void PublishAcknowledgment(AcknowledgmentRequest ack)
        {
            // Published only when the request asked for an acknowledgment; a null request is
            // ignored.
            if (ack != null && ack.IsAckRequested)
            {
                _container.Resolve<IPublishApiNotification>().PublishThis("AceAcknowledgment", ApiDataRepresentation.MakeAcknowledgmentResponse(ack));
            }
        }

        #endregion
    }
}
