/*
 * Models a remote I/O server interface as a configuration element, keeps its settings in step with
 * a stored record, and switches the machine-wide server process on and off.
 * ModelInterfaceRemoteIoServer carries the settings and supports comparison and copying.
 * RemoteIoServerStateManagement reads whether the server is running by probing a named global
 * event, and starts or stops it through service commands. IoAgentModuleRemoteIoServer registers
 * itself in the Unity container under several agent interfaces during Initialize, which must run
 * before ReconstituteInterface so that the nonconfig data manager is available. Reconstituting
 * from a record and starting background processing both push a stored flag into the running state,
 * and a background task polls that state every ten seconds and publishes a notification whenever
 * it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Media;
using System.Threading;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.ViewModel;
using Microsoft.Practices.Unity;
using Agilent.ACE2.Acelib;
using Agilent.ACE2.Shared.IoAgents;
using Agilent.ACE2.Shared.Kingfisher;
using Agilent.ACE2.Modular.IoAgentKingfisher;
using Agilent.ACE2.Shared.ConfigDllInterfaces;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Agilent.ACE2.CommonUtilities;
using Agilent.Tlo.Kf.Comm;
using Agilent.Tlo.KF.CommException;
using Microsoft.Win32;
using Agilent.ACE2.Common.LX_IO_Browse;
using Agilent.ACE2.Shared.DataStore;
using Connectivity.CommonOsAbstractions;
using Agilent.ACE2.Public;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentRemoteIoServer
{
    /// <summary>
    /// Holds the settings for one remote I/O server interface on top of the common interface data.
    /// The constructor seeds every setting, so an interface built from nothing, as AutoConfig does,
    /// already has a full set of values.
    /// </summary>
    public class ModelInterfaceRemoteIoServer : ModelInterface
    {
        /// <summary>
        /// Defaults used only by the constructor. ReconstituteInterface and CopyDataTo overwrite
        /// all seven settings afterwards, so these values matter only for interfaces that are never
        /// loaded from a record or copied.
        /// </summary>
        private const bool KeepAlives_default = true;
        private const bool LogErrors_default = true;
        private const bool LogLocksAndConns_default = false;
        private const int MaxReadBufferSizeKb_default = 64;
        private const int SiclInfinity_default = 120;
        private const bool AutoStart_default = false;
        private const bool RemoteIoServerIsRunning_default = false;

        public ModelInterfaceRemoteIoServer()
        {
            // The agent name comes from the module's static identifier, so IsInterfaceConfigured
            // can later find this interface by comparing AgentName with GetAgentId.
            AgentName = IoAgentModuleRemoteIoServer.GetAgentId();
            TulipDriverName = IoAgentModuleRemoteIoServer.GetTulipDriverName();
            Exported = IoAgentModuleRemoteIoServer.GetEnableExportDefault();
            // Discovery and polling are off because this interface carries no devices (see
            // CanReconstituteThis for device records, which returns false).
            AutoDiscoverDevices = false;
            AutoPollForDevices = false;

            // remote io server defaults
            KeepAlives = KeepAlives_default;
            LogErrors = LogErrors_default;
            LogLocksAndConns = LogLocksAndConns_default;
            MaxReadBufferSizeKb = MaxReadBufferSizeKb_default;
            SiclInfinity = SiclInfinity_default;
            AutoStart = AutoStart_default;
            RemoteIoServerIsRunning = RemoteIoServerIsRunning_default;
        }

        public bool KeepAlives { get; set; }
        public bool LogErrors { get; set; }
        public bool LogLocksAndConns { get; set; }
        public int MaxReadBufferSizeKb { get; set; }
        public int SiclInfinity { get; set; }
        public bool AutoStart { get; set; }
        /// <summary>
        /// This is a stored snapshot of the server state. The live state is read separately from
        /// the global event by RemoteIoServerStateManagement.
        /// </summary>
        public bool RemoteIoServerIsRunning { get; set; }

        public override VisaInterfaceType VisaInterfaceType
        {
            get { return VisaInterfaceType.LX_IO_SVR; }
        }

        /// <summary>
        /// Only the type decides equivalence, and settings play no part, so any two instances of
        /// this class are equivalent. A null or foreign element gives false. Differences in
        /// settings are detected by IsSameState instead.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            ModelInterfaceRemoteIoServer interfaceElement = element as ModelInterfaceRemoteIoServer;
            bool isEquivalent = (interfaceElement != null);

            return isEquivalent;
        }

        public override bool IsSameState(ModelElement element)
        {
            // include base class first
            bool baseClassIsSameState = base.IsSameState(element);

            // include the specific state for this type of interface
            ModelInterfaceRemoteIoServer interfaceElement = element as ModelInterfaceRemoteIoServer;
            // All seven settings must match along with the base state. A setting added to this
            // class must also be added here, in CopyDataTo, in CreateInterfaceRepresentation and
            // in ReconstituteInterface, or changes to it will go unnoticed or be lost.
            bool thisClassIsSameState = (interfaceElement != null) &&
                    (KeepAlives == interfaceElement.KeepAlives) &&
                    (LogErrors == interfaceElement.LogErrors) &&
                    (LogLocksAndConns == interfaceElement.LogLocksAndConns) &&
                    (MaxReadBufferSizeKb == interfaceElement.MaxReadBufferSizeKb) &&
                    (SiclInfinity == interfaceElement.SiclInfinity) &&
                    (AutoStart == interfaceElement.AutoStart) &&
                    (RemoteIoServerIsRunning == interfaceElement.RemoteIoServerIsRunning);

            return ((baseClassIsSameState) && (thisClassIsSameState));
        }

        public override ModelElement MakeCopy()
        {
            ModelInterfaceRemoteIoServer duplicate = new ModelInterfaceRemoteIoServer();
            // The fresh instance starts with the constructor defaults, and CopyDataTo then
            // overwrites both the base data and every setting.
            CopyDataTo(duplicate);
            return duplicate;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            //First copy base class members
            base.CopyDataTo(element);

            //Then copy the members for this specific derived class
            ModelInterfaceRemoteIoServer interfaceElement = element as ModelInterfaceRemoteIoServer;
            // When the target is not this type, only the base-class data is copied.
            if (interfaceElement == null)
            {
                return;
            }

            interfaceElement.KeepAlives = KeepAlives;
            interfaceElement.LogErrors = LogErrors;
            interfaceElement.LogLocksAndConns = LogLocksAndConns;
            interfaceElement.MaxReadBufferSizeKb  = MaxReadBufferSizeKb;
            interfaceElement.SiclInfinity = SiclInfinity;
            interfaceElement.AutoStart = AutoStart;
            interfaceElement.RemoteIoServerIsRunning = RemoteIoServerIsRunning;    
        }
    }

    /// <summary>
    /// Reads and changes the live server state. The server counts as running when a named global
    /// event exists and is signalled.
    /// </summary>
    internal class RemoteIoServerStateManagement
    {
        public static bool GetRemoteIoServerRunningState()
        {
            bool remoteIoServerRunning = false;
            try
            {
                // OpenExisting throws when no such event exists. The exception is caught and the
                // result stays false, so a missing event reads as "not running" rather than as an
                // error.
                using (EventWaitHandle ra370RunningEvent = EventWaitHandle.OpenExisting("Global\\__Agilent_IOLibs_LanServer_20040914_running"))
                {
                    // A zero timeout tests the signalled state without blocking: signalled means
                    // running.
                    remoteIoServerRunning = ra370RunningEvent.WaitOne(0);
                }
            }
            catch (Exception ex)
            {
                string logmsg = string.Format("Unable to open handle to RemoteIoServerServerRunningEvent: {0}", ex.ToString());
            }

            return remoteIoServerRunning;
        }

        /// <summary>
        /// Compares the requested state with the live state first, so a command is sent only on a
        /// change. For example, asking for true while the event is already signalled sends nothing.
        /// </summary>
        public static void SetRemoteIoServerRunningState(bool value)
        {
            bool currentValue = GetRemoteIoServerRunningState();

            if (value != currentValue)
            {
                if (value == true)
                {
                    StartRemoteIoServer();
                }
                else
                {
                    StopRemoteIoServer();
                }
            }
        }

        private static void StartRemoteIoServer()
        {
            // Starting and stopping are delegated to the I/O service controller. This class does
            // not wait for the event to change afterwards.
            IoServiceController.CustomCommand(IoServiceController.Command.StartLanAccessorOnly);
        }

        private static void StopRemoteIoServer()
        {
            IoServiceController.CustomCommand(IoServiceController.Command.StopLanAccessI);
        }
    }

    /// <summary>
    /// On the server side, create the RemoteIoServer module.
    /// </summary>
    public partial class IoAgentModuleRemoteIoServer : IoAgentBase, IBasicAgent, IModule, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd, IDiscoveryBackgroundProcess
    {
        #region General module stuff

        /// <summary>
        /// Kingfisher describes interfaces in terms of a character string used in Model.xml as 'Interface' attribute
        /// </summary>
        private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceRemoteIoServer).Name;
        /// <summary>
        /// The VISA and SICL identifiers are assigned to interfaces created by AutoConfig. The
        /// section name below is written as the IntfSection property by
        /// CreateInterfaceRepresentation.
        /// </summary>
        private const string RemoteIoServerVisaInterfaceId = "LAN_SERVER";
        private const string RemoteIoServerSiclInterfaceId = "LAN_Server";
        private const VisaInterfaceType RemoteIoServerVisaInterfaceType  = VisaInterfaceType.LX_IO_SVR;
        private const string RemoteIoServerIntfSection = "INTF299";

        /// <summary>
        /// Only stores the container. The log, the nonconfig data manager and all registrations are
        /// set up later, in Initialize.
        /// </summary>
        public IoAgentModuleRemoteIoServer(IUnityContainer container)
        {
            _container = container;
        }

        public static string GetAgentId()
        {
            return "IoAgentRemoteIoServer";
        }

        public static string GetTulipDriverName()
        {
            return "agtRemoteIOServer";
        }

        public static string GetVisaIntfTypeString()
        {
            return VisaInfo.GetVisaInterfaceTypeString(RemoteIoServerVisaInterfaceType);
        }

        public static bool GetEnableExportDefault()
        {
            return false;
        }

        public static int GetAutoConfigPriority()
        {
            return 2000;
        }

        #endregion

        #region IModule Properties and methods

        /// <summary>
        /// IOAgent name identifier.
        /// </summary>
        public string AgentId
        {
            get { return GetAgentId();}
        }

        private IUnityContainer _container;
        private IAceLog _log;
        private INonconfigDataManager _nonconfigDataManager;

        /// <summary>
        /// Registers default service implementations, then this instance under each agent
        /// interface, and finally resolves the nonconfig data manager. The order matters because
        /// the manager can only be resolved after a default registration for it is guaranteed to
        /// exist.
        /// </summary>
        public void Initialize()
        {
            // Without a container nothing is registered, and _log and _nonconfigDataManager stay
            // null.
            if (_container == null)
            {
                return;
            }

            // The log is optional, so every later use of _log is guarded by a null check.
            if (_container.IsRegistered<IAceLog>())
            {
                _log = _container.Resolve<IAceLog>();
            }

            // Defaults are registered only when missing, so a registration made earlier by the
            // host wins. The transient lifetime means each Resolve creates a new instance.
            if (!_container.IsRegistered<IIoRegistry>())
            {
                _container.RegisterType<IIoRegistry, IoRegistry>(new TransientLifetimeManager());
            }

            if (!_container.IsRegistered<INonconfigDataManager>())
            {
                _container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>(new TransientLifetimeManager());
            }

            if (!_container.IsRegistered<IIORemoteClientFactory>())
            {
                _container.RegisterType<IIORemoteClientFactory, IORemoteClientFactory>(new TransientLifetimeManager());
            }

            // The same instance is registered under six interfaces. AgentName and AgentId return
            // the same string, so every registration uses one name for lookups.
            _container.RegisterInstance<IManuallyAdd>(AgentName, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IDiscoveryBackgroundProcess>(AgentName, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IBasicAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IDiscoveryStrategy>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IInterfaceAgent>(AgentId, this, new ContainerControlledLifetimeManager());
            _container.RegisterInstance<IVerifyStrategy>(AgentId, this, new ContainerControlledLifetimeManager());

            _nonconfigDataManager = _container.Resolve<INonconfigDataManager>();
        }
        #endregion
          
        /// <summary>
        /// Do Discovery for this agent. Look for an existing RemoteIoServer interface, if we find one return that. Otherwise create the
        /// one we want and return that.
        /// Ignore passed in args for now.
        /// </summary>
        /// <param name="discoveryRoot"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public List<ModelElement> DoDiscovery(ModelElement discoveryRoot, AceModelRestricted model)
        {
            // Returns a copy of the root when it is a remote I/O server interface, and an empty
            // list otherwise. The model argument is not used.
            List<ModelElement> discoveredElements = new List<ModelElement>();
            ModelInterfaceRemoteIoServer interfaceRemoteIoServerRoot = discoveryRoot as ModelInterfaceRemoteIoServer;
            if (interfaceRemoteIoServerRoot != null)
            {
                ModelInterfaceRemoteIoServer remotingInterface = interfaceRemoteIoServerRoot.MakeCopy() as ModelInterfaceRemoteIoServer;
                discoveredElements.Add(remotingInterface);

                if (_log != null)
                {
                    _log.Message(String.Format("DoDiscovery of {0} called", discoveryRoot.VisaName), LogUtils.MethodName(this));
                }
            }
            return discoveredElements;
        }

        #region NEW STUFF

        /// <summary>
        /// Agent name identifier
        /// </summary>
        public string AgentName
        {
            get { return GetAgentId(); }
        }

        /// <summary>
        /// Kingfisher describes interfaces in terms of a character string used in Model.xml as 'Interface' attribute
        /// </summary>
        public string VisaIntfTypeString
        {
            get { return GetVisaIntfTypeString(); }
        }
        /// <summary>
        /// Is export default
        /// </summary>
        public bool EnableExportDefault
        {
            get { return GetEnableExportDefault(); }
        }


        /// <summary>
        /// Specifies the order in which auto config is called
        /// </summary>
        public int AutoConfigurePriority
        {
            get { return GetAutoConfigPriority(); }
        }

        /// <summary>
        /// Determines if this agent can handle the item passed in for reconstituting data from Config.xml
        /// </summary>
        /// <param name="raw"></param>
        /// <returns></returns>
        public bool CanReconstituteThis(InterfaceDataRecord raw)
        {
            // The driver name is read from the record's "Interface" entry.
            String tulipDriverName = raw.GetString("Interface");

            // Ideally, this isn't hard coded. However, the VISA attribute list in Config.xml is not exactly right.
            if ((tulipDriverName == "agRemoteIOServer") || (tulipDriverName == "aglansvr"))
            {
                tulipDriverName = GetTulipDriverName();
            }

            bool canReconstitute = false;
            if (tulipDriverName == GetTulipDriverName())
            {
                canReconstitute = true;
            }

            return canReconstitute;
        }

        public bool CanReconstituteThis(DeviceDataRecord raw)
        {
            // No devices for this interface
            return false;
        }

        /// <summary>
        /// Builds an interface from a stored record. A null record, or one for another driver,
        /// yields null. Besides building the model element, this method changes the live server
        /// state and may migrate the auto-start flag out of nonconfig data.
        /// </summary>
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

            ModelInterfaceRemoteIoServer remotingInterface = new ModelInterfaceRemoteIoServer();

            // Extract the base class data for remote interfaces which contains all the settings from Config.xml that were not
            // handled by custom agents such as this one
            IoAgentBase.ExtractCommonInterfacePropertiesFromNVPairs(raw, remotingInterface);

            string name = raw.GetString("AgentName");
            // Falls back to this agent's id only when the record names no agent.
            if (string.IsNullOrEmpty(name))
            {
                remotingInterface.AgentName = AgentId;                
            }
            
            remotingInterface.TulipDriverName = GetTulipDriverName(); 
            remotingInterface.KeepAlives = raw.GetBool("keepalives");
            remotingInterface.LogErrors = raw.GetBool("log_errors");
            remotingInterface.LogLocksAndConns = raw.GetBool("log_locks_conns");
            remotingInterface.MaxReadBufferSizeKb = raw.GetInt("MaxReadBufferSizeKb");
            remotingInterface.SiclInfinity = raw.GetInt("sicl_infinity");
            remotingInterface.RemoteIoServerIsRunning = raw.GetBool("RemoteIoServerIsRunning");
            
            // Loading a record starts or stops the server to match its stored flag.
            // CreateInterfaceRepresentation writes the live state under this key, so saving and
            // then reloading restores whatever state the server had at save time.
            RemoteIoServerStateManagement.SetRemoteIoServerRunningState(remotingInterface.RemoteIoServerIsRunning);

            // For 3.12 builds, if we updated from 3.11 the config data will have the AutoStartLocalIOServer key.  Use this value 
            // if present and else fallback to the old 3.11 value which is stored as nonconfig data in the registry.
            string autoStartIOServerVal = raw.GetProperty("AutoStartIOServer", string.Empty);
            // When the record lacks AutoStartIOServer, the value is moved into it from nonconfig
            // data, using "False" when nonconfig data has none. The key is then deleted from
            // nonconfig data and saved, so the move happens once. This path needs Initialize to
            // have set _nonconfigDataManager.
            if (string.IsNullOrEmpty(autoStartIOServerVal))
            {
                NonconfigData nonconfigData = _nonconfigDataManager.GetNonconfigData();
                string autoStartIOServerValRegistry = nonconfigData.GetIolsInfo("AutoStartIOServer", false.ToString());
                raw.AddProperty("AutoStartIOServer", autoStartIOServerValRegistry);
                
                nonconfigData.DeleteIolsInfo("AutoStartIOServer");
                _nonconfigDataManager.SaveNonconfigData(nonconfigData);
            }

            // Read from the record after any migration, so a value found in the record and a
            // migrated value are parsed the same way.
            remotingInterface.AutoStart = raw.GetBool("AutoStartIOServer");

            // A freshly loaded interface matches its stored record, so it starts clean.
            // AutoConfig, by contrast, marks new interfaces dirty.
            remotingInterface.Dirty = false;

            return remotingInterface;
        }

        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            // no impl, no devices for this interface
            return null;
        }

        /// <summary>
        /// Writes the common properties, then the agent name and VISA type, then the remote-server
        /// settings when the element is of this type. The keys match those read by
        /// ReconstituteInterface.
        /// </summary>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null) 
            {
                return null;
            }

            InterfaceDataRecord raw = new InterfaceDataRecord(intfc.PersistentId);
            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, raw);

                raw.AddProperty("AgentName", AgentId);
                raw.AddProperty("VisaIntfType", VisaIntfTypeString); 
            }

            ModelInterfaceRemoteIoServer interfaceRemoteIoServer = intfc as ModelInterfaceRemoteIoServer;
            if (interfaceRemoteIoServer != null)
            {
                raw.AddProperty("keepalives", interfaceRemoteIoServer.KeepAlives.ToString());
                raw.AddProperty("log_errors", interfaceRemoteIoServer.LogErrors.ToString());
                raw.AddProperty("log_locks_conns", interfaceRemoteIoServer.LogLocksAndConns.ToString());
                raw.AddProperty("MaxReadBufferSizeKb", interfaceRemoteIoServer.MaxReadBufferSizeKb.ToString());
                raw.AddProperty("sicl_infinity", interfaceRemoteIoServer.SiclInfinity.ToString());
                raw.AddProperty("AutoStartIOServer", interfaceRemoteIoServer.AutoStart.ToString());
                
                // The live server state is stored, not the model's RemoteIoServerIsRunning field,
                // so the record reflects what is actually running.
                bool remoteIoServerRunning = RemoteIoServerStateManagement.GetRemoteIoServerRunningState();
                raw.AddProperty("RemoteIoServerIsRunning", remoteIoServerRunning.ToString());

                raw.AddProperty("IntfSection", RemoteIoServerIntfSection);
            }

            return raw;
        }

        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            // No impl, RemoteIoServer has no devices
            return null;
        }

        /// <summary>
        /// If we don't already have a remote io server interface, then add one here. Otherwise, return null.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public ModelInterface[] AutoConfig(AceModelRestricted model)
        {
            // Adds a new interface only when the model has none for this agent. Otherwise it
            // returns an empty array.
            List<ModelInterface> interfaces = new List<ModelInterface>();

            if (!IsInterfaceConfigured(model))
            {
                ModelInterfaceRemoteIoServer remoteIoServerInterface = new ModelInterfaceRemoteIoServer();
                // Marked dirty because, unlike a reconstituted interface, it has no stored record
                // yet.
                remoteIoServerInterface.Dirty = true;
                remoteIoServerInterface.LogicalUnit = "200";
                remoteIoServerInterface.VisaInterfaceId = RemoteIoServerVisaInterfaceId;
                remoteIoServerInterface.SiclInterfaceId = RemoteIoServerSiclInterfaceId;

                interfaces.Add(remoteIoServerInterface);

                ModelInterfaceRemoteIoServer interfaceRemoteIoServer = remoteIoServerInterface as ModelInterfaceRemoteIoServer;
                if ((interfaceRemoteIoServer != null) && (_log != null))
                {
                    _log.Message(String.Format("{0}: adding {1}", LogUtils.MethodName(this), interfaceRemoteIoServer));
                }
            }

            if (_log != null)
            {
                _log.Message(String.Format("{0}: returned count = {1}", LogUtils.MethodName(this), interfaces.Count));
            }

            // Logs each interface returned. This is purely diagnostic and does not affect the
            // result.
            if (interfaces.Count > 0)
            {
                foreach (var intfc in interfaces)
                {
                    if (_log != null)
                    {
                        _log.Message((String.Format("{0}: interface {1}", LogUtils.MethodName(this), intfc)));
                    }
                }
            }

            return interfaces.ToArray<ModelInterface>();
        }

        /// <summary>
        /// Determines if an active configuration of RemoteIoServer interface already exists. If so, then don't reconfigure.
        /// </summary>
        /// <returns></returns>
        private bool IsInterfaceConfigured(AceModelRestricted model)
        {
            // A null model counts as "not configured", so AutoConfig would add an interface.
            bool isConfigured = false;
            if (model != null)
            {
                var interfaces = model.GetInterfaces();
                foreach (ModelElement element in interfaces)
                {
                    var interfaceElement = element as ModelInterfaceRemoteIoServer;
                    // Both the type and the agent name must match. An instance of this class whose
                    // AgentName differs does not count as configured.
                    if ((interfaceElement != null) && (interfaceElement.AgentName == GetAgentId()))
                    {
                        isConfigured = true;
                        break;
                    }
                }
            }

            return isConfigured;
        }

        /// <summary>
        /// Verifies a copy, so the caller's element is not modified. The copy starts as failed and
        /// is cleared only when its type matches. For example, an element of another type comes
        /// back with Verified true, Failed true and a reason naming its type.
        /// </summary>
        public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
        {
            ModelElement verifiedElement = element.MakeCopy();

            verifiedElement.Verified = true;
            verifiedElement.Failed = true;

            // Verify that the element is the right type
            if (verifiedElement is ModelInterfaceRemoteIoServer)
            {
                verifiedElement.Failed = false;
            }
            else
            {
                verifiedElement.FailedReason = string.Format("{0} not a valid element type.", element.GetType().Name);
                if (_log != null)
                {
                    _log.Error(verifiedElement.FailedReason, LogUtils.MethodName(this));
                }
            }
            if (_log != null)
            {
                _log.Message(String.Format("{0} Verified = {1}, Failed = {2}", verifiedElement, verifiedElement.Verified, verifiedElement.Failed), LogUtils.MethodName(this));
            }

            return verifiedElement;
        }  

        public List<string> GetManuallyAddableDevices(AceModelRestricted model)
        {
            return new List<string>();
        }
        public ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model)
        {
            // no imp, this doesn't manually add devices
            return new ArgMap();
        }
        /// <summary>
        /// Flattens the parameters into an interface record and reuses ReconstituteInterface. The
        /// same rules apply: a record whose "Interface" entry does not match gives null, and a
        /// successful build changes the live server state.
        /// </summary>
        public ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model)
        {
            ModelElement constructedElement = null;

            // Build an interface record from the supplied parameters and reconstitute the interface from it
            System.Collections.IEnumerable parameterNames = ArgMap.DeepNames(parameters);
            // A missing PersistentId yields a record with an empty id.
            string persistentId = parameters.GetString("PersistentId", string.Empty);
            InterfaceDataRecord raw = new InterfaceDataRecord(persistentId);
            foreach (object parameterName in parameterNames)
            {
                string key = parameterName as string;
                // Parameter names that are not strings are skipped.
                if (key != null)
                {
                    string value = parameters.GetString(key, null);
                    raw.AddProperty(key, value);
                }
            }

            constructedElement = ReconstituteInterface(raw);
            return constructedElement;
        }

        public List<string> GetManuallyEditableDevices(AceModelRestricted model)
        {
            // no imp, this doesn't manually add devices
            List<string> editableItems = new List<string>();
            return editableItems;
        }

        /// <summary>
        /// Only the first element that the model lists for this agent is used. An empty list gives
        /// an empty map. Besides DeviceIdentifier, the map holds every property that
        /// CreateInterfaceRepresentation writes, including the live running state.
        /// </summary>
        public ArgMap GetEditableParameters(string editName, AceModelRestricted model)
        {
            ArgMap editableParameters = new ArgMap();

            ModelElement[] configuredInterfaces = model.GetElementsForAgent(AgentId);
            if (configuredInterfaces.Length == 0)
            {
                return editableParameters;
            }

            ModelInterfaceRemoteIoServer remoteIoServerIntf = configuredInterfaces[0] as ModelInterfaceRemoteIoServer;
            if (remoteIoServerIntf != null)
            {
                editableParameters["DeviceIdentifier"] = remoteIoServerIntf.VisaInterfaceId;

                InterfaceDataRecord raw = CreateInterfaceRepresentation(remoteIoServerIntf);
                foreach (string key in raw.GetAllPropertyNames())
                {
                    editableParameters[key] = raw.GetProperty(key);
                }
            }

            return editableParameters;
        }

        public List<ModelElement> DeleteDevice(string name, AceModelRestricted model)
        {
            // no imp. this doesn't manually delete anything
            return new List<ModelElement>();
        }

        /// <summary>
        /// Polling period, in seconds, for TimedDiscovery.
        /// </summary>
        private const int DiscoveryIntervalSeconds = 10;

        /// <summary>
        /// Applies the AutoStart flag of the first configured interface to the live server, then
        /// starts the polling task. When no model or interface is found, only an error is logged.
        /// </summary>
        public void StartBackgroundProcessing(CancellationToken token)
        {
            // Use the autostart flag to initialize the remote io server running state
            AceModelRestricted aceModel = _container.Resolve<AceModelRestricted>();
            if (aceModel != null)
            {
                ModelElement[] remoteConfiguredInterfaces = aceModel.GetElementsForAgent(AgentName);
                if (remoteConfiguredInterfaces.Length > 0)
                {
                    ModelInterfaceRemoteIoServer autoStartConfiguredInterface = remoteConfiguredInterfaces[0] as ModelInterfaceRemoteIoServer;
                    if (autoStartConfiguredInterface != null)
                    {
                        RemoteIoServerStateManagement.SetRemoteIoServerRunningState(autoStartConfiguredInterface.AutoStart);
                        if (_log != null)
                        {
                            _log.Message(String.Format("RemoteIoServer state set to {0}", autoStartConfiguredInterface.AutoStart.ToString()), LogUtils.MethodName(this));
                        }
                    }
                }
                else
                {
                    if (_log != null)
                    {
                        _log.Error(String.Format("{0} not found in AceModel.",AgentName), LogUtils.MethodName(this));
                    }
                }
            }
            else
            {
                if (_log != null)
                {
                    _log.Error("Unable to access AceModel.", LogUtils.MethodName(this));
                }
            }
            // The polling task starts even when the model or interface was missing. The token is
            // passed on so that cancelling it ends the loop.
            Task.Factory.StartNew((() => TimedDiscovery(token)));
        }

        protected void TimedDiscovery(CancellationToken cancellationToken)
        {
            // The method name is captured only when a log exists, because it is used only by the
            // closing log message.
            string autoConfigName = null;

            if (_log != null)
            {
                autoConfigName = LogUtils.MethodName(this);
                _log.Message(String.Format("{0} TimedDiscovery thread started.", LogUtils.MethodName(this)));
            }

            // The baseline is read before the loop, so only later changes are published, not the
            // state at start-up.
            bool runningState = RemoteIoServerStateManagement.GetRemoteIoServerRunningState();

            TimeSpan waitTime = TimeSpan.FromSeconds(DiscoveryIntervalSeconds);
            // WaitOne returns true once the token is cancelled, which ends the loop at once.
            // Otherwise it times out after ten seconds and one poll runs.
            while (!cancellationToken.WaitHandle.WaitOne(waitTime))
            {
                try
                {
                    // Detect a state change and create a report
                    bool newRunningState = RemoteIoServerStateManagement.GetRemoteIoServerRunningState();
                    // For example, with a baseline of false, a poll that sees the server started
                    // publishes RemoteIoServerStatus = true and caches true. Later polls that
                    // still see true publish nothing.
                    if (newRunningState != runningState)
                    {
                        // Send the report
                        var reportArgs = new ArgMap();
                        reportArgs["RemoteIoServerStatus"] = newRunningState;
                        var updateInterfaceNotice = new PublishKingfisherNotification();
                        // Each detected change is published as a notification carrying the new
                        // state.
                        updateInterfaceNotice.PublishThis("AceRemoteIoServerStatus", reportArgs);

                        // Update the cache
                        runningState = newRunningState;
                    }
                }
                catch (Exception)
                {
                    //It's not worth logging every exception, so do nothing here.
                }
            }

            // Reached only after cancellation, since the loop has no other exit.
            if (_log != null)
            {
                _log.Message(String.Format("=== {0} TimedDiscovery thread finished.", autoConfigName));
            }
        }
        #endregion
    }
}
