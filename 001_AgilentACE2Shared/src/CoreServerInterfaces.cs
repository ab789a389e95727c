/*
 * Declares the shared contracts of the configuration server: persistence of configuration records,
 * agents that auto-configure and rebuild model interfaces and devices, discovery, verify and merge
 * strategies, TPL Dataflow processing blocks, remote VISA and SICL clients, and server-side model
 * and data-store services, plus the enums they pass around. The nested namespace blocks put types
 * into Agilent.ACE2.Shared.Discovery, Interface_Definitions, ACE_Service.PrivateServices and
 * BusinessLogic, which is why the using directives above can import those namespaces from this
 * same file. The block types line up: auto-config turns one IInterfaceAgent into many WorkItems,
 * verify maps one WorkItem to one, refresh fans one WorkItem out to many, and the model-update
 * block consumes WorkItems. IMergeStrategy reports through an Action<WorkItem, MergeAction>, the
 * same shape as IModelUpdateProcessor.MergeDelegate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks.Dataflow;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Public;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.IoAgents;
using Agilent.ACE2.Shared.Sdi;
using Agilent.ACE2.SharedNames;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Unity;

namespace Agilent.ACE2.Shared
{
    public interface IDiscoveryBackgroundProcess
    {
        void StartBackgroundProcessing(CancellationToken token);
    }

    /// <summary>
    /// One callback per kind of change to a ModelElement, so an implementer can react to deletes,
    /// adds and updates separately.
    /// </summary>
    public interface INeedDataCommitNotification
    {
        void ElementDeleted(ModelElement element);
        void ElementAdded(ModelElement element);
        void ElementUpdated(ModelElement element);
    }

    /// <summary>
    /// Five record groups share the same trio: a Get returning the whole list, plus SaveOrUpdate
    /// and Delete taking one element. Config elements use DataAccessElement, while the agent map,
    /// IOLS, VISA and Tulip groups all use NameValueElement pairs. Because the interface extends
    /// IDisposable, whoever obtains an instance owns it and must dispose it.
    /// </summary>
    public interface IPersistedDataAccess : IDisposable
    {
        // First, the configuration element records
        List<DataAccessElement> GetConfigElements();
        void SaveOrUpdateConfigElement(DataAccessElement dataAccessElement);
        void DeleteConfigElement(DataAccessElement dataAccessElement);

        // Need the map table between iDs and agents
        List<NameValueElement> GetConfigAgentMap();
        void SaveOrUpdateConfigAgentMap(NameValueElement nameValueElement);
        void DeleteConfigAgentMap(NameValueElement nameValueElement);

        // Some information about current IOLS
        List<NameValueElement> GetIolsInfo();
        void SaveOrUpdateIolsInfo(NameValueElement nameValueElement);
        void DeleteIolsInfo(NameValueElement nameValueElement);

        // Save info needed to look for updates to the VISA driver
        List<NameValueElement> GetVisaInfo();
        void SaveOrUpdateVisaInfo(NameValueElement nameValueElement);
        void DeleteVisaInfo(NameValueElement nameValueElement);

        // Save info needed to look for updates to the Tulip representation
        List<NameValueElement> GetTulipParamInfo();
        void SaveOrUpdateTulipParamInfo(NameValueElement nameValueElement);
        void DeleteTulipParamInfo(NameValueElement nameValueElement);
    }

    /// <summary>
    /// The progress callback is registered separately through PublishProgressMessageTarget rather
    /// than passed to FindDevices, and FindScope selects interfaces, instruments or both.
    /// </summary>
    public interface IFindAvailableRemoteDevices
    {
        List<RemoteInfo> FindDevices(FindScope scope, string localSiclLanName);
        void PublishProgressMessageTarget(Action<RemoteInfo> callback);

        void CancelFind();

    }

    public enum FindScope
    {
        InterfacesOnly,
        InstrumentsOnly,
        InterfacesAndInstruments
    }

    public interface IConfigDataManager
    {
        ConfigData GetConfigData();
        void DeleteConfigElement(string persistentId);
        void AddConfigData(ConfigData elements);
        void UpdateConfigData(ConfigData elements);
        void RemoveTemporaryDevices();       
    }

    public interface INonconfigDataManager
    {
        NonconfigData GetNonconfigData();
        void SaveNonconfigData(NonconfigData elements);
    }

    public interface IIntegrationService
    {
        string GetIOAgentIntegrationPath();
    }

    /// <summary>
    /// This interface is used to uniquely identify agent modules
    /// </summary>
    public interface IBasicAgent : IModule
    {
        string AgentId { get; }
    }

    /// <summary>
    /// The conversions come in pairs per record type: CanReconstituteThis plus Reconstitute turn an
    /// InterfaceDataRecord into a ModelInterface and a DeviceDataRecord into a ModelDevice, and the
    /// Create*Representation methods go the other way. A model element and its stored record can
    /// therefore be converted in both directions.
    /// </summary>
    public interface IInterfaceAgent
    {
        string AgentName { get; }
        string VisaIntfTypeString { get; }
        bool EnableExportDefault { get; }
        int AutoConfigurePriority { get; }
        ModelInterface[] AutoConfig(AceModelRestricted model);
        bool CanReconstituteThis(InterfaceDataRecord raw);
        bool CanReconstituteThis(DeviceDataRecord raw);
        ModelInterface ReconstituteInterface(InterfaceDataRecord raw);
        ModelDevice ReconstituteDevice(DeviceDataRecord raw);
        InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc);
        DeviceDataRecord CreateDeviceRepresentation(ModelDevice device);
    }

    public interface IAdvertiseMessages
    {
        List<MessageRecord> GetAnnouncements(AceModelRestricted model);
    }

    public interface IPreRefresh
    {
        void DoPreRefresh(AceModelRestricted model);
    }

    /// <summary>
    /// DoDiscovery and DoDiscoverySlow have identical parameters and results, so one agent can
    /// implement both and return the elements it finds under discoveryRoot either way.
    /// </summary>
    public interface IDiscoveryStrategy
    {
        List<ModelElement> DoDiscovery(ModelElement discoveryRoot, AceModelRestricted model);
    }

    public interface IDiscoveryStrategySlow
    {
        List<ModelElement> DoDiscoverySlow(ModelElement discoveryRoot, AceModelRestricted model);
    }

    public interface IVerifyStrategy
    {
        ModelElement DoVerify(ModelElement element, AceModelRestricted model);
    }

    public interface IManuallyVerifyStrategy
    {
        ModelElement DoManuallyVerify(ModelElement element, AceModelRestricted model);
    }

    /// <summary>
    /// The calls are linked by device name strings. A name from GetManuallyAddableDevices can key
    /// GetManualAddParameters, and the resulting ArgMap goes with that name to ConstructElement.
    /// The edit and delete calls take names in the same way.
    /// </summary>
    public interface IManuallyAdd
    {
        List<string> GetManuallyAddableDevices(AceModelRestricted model);
        ArgMap GetManualAddParameters(string deviceName, AceModelRestricted model);
        ModelElement ConstructElement(string name, ArgMap parameters, AceModelRestricted model);
        List<string> GetManuallyEditableDevices(AceModelRestricted model);
        ArgMap GetEditableParameters(string deviceName, AceModelRestricted model);
        List<ModelElement> DeleteDevice(string name, AceModelRestricted model);        
    }

    public interface INonTraditionalAgent
    {
        List<string> AdvertiseUserMessage(AceModelRestricted model);
    }

    public interface IMergeStrategy
    {
        /// <summary>
        /// The callback takes the WorkItem together with the MergeAction chosen for it, which
        /// matches IModelUpdateProcessor.MergeDelegate, so that delegate can be passed straight in.
        /// </summary>
        void DoMerge(WorkItem item, AceModelRestricted workingModel,
                     Action<WorkItem, MergeAction> callback);
    }

    public enum MergeAction
    {
        AddElement,
        NormalRemoveElement,
        UpdateElement,
        NoAction,
        Snapshot,
        DeleteElement,
        SpecialHandling
    }

    public enum DetailsSourceEnum
    {
        None,
        WebTitle,
        VisaNameIdn,
        SocketIdn,
        LxiXml,
        mDNS,
        DeviceIOConfig
    }

    public interface IConfigDll
    {
        string AgentId { get; }
        string TulipDriverName { get; }
        int GetAgentVersion();
        bool InitializeDll();
        void UninitializeDll();
        ModelInterface[] GetAvailableInterfaces();
        ModelDevice[] GetAvailableDevices(ModelInterface modelInterface);
        void VerifyElement(ModelElement element);
        bool UpdateHardwareParameters(ModelElement modelElement, ModelElement updatedElement);
    }

    public interface IWatcher
    {
        event EventHandler WatcherEvent;
        void Start();
        void Stop();
    }

    namespace Discovery
    {
        public enum WorkItemIntent
        {
            Default,
            Error,
            NormalItemProcessing,
            Hydrated,
            AutoConfigurePost,
            ForceDelete,
            EndTraditionalDevicesMarker,
            Pig,
            SpecialHandling
        }
    }

    namespace Interface_Definitions
    {
        public interface IFindRemoteInterfaces
        {
            /// <summary>
            /// Unlike IFindAvailableRemoteDevices, the progress callback goes directly into the
            /// discovery call, and the VisaInterfaceType limits the search to one interface kind.
            /// </summary>
            List<RemoteInfo> DiscoverServers(VisaInterfaceType interfaceType, string localSiclLanName,
                                             Action<RemoteInfo> progressCallback);

            void CancelFind();

        }

        public interface IInternalAgent
        {
            void Initialize();
            void StartBackgroundProcessing(CancellationToken token);

        }

        public interface IVisaConflictMgrData
        {
            /// <summary>
            /// The preferred VISA values come back as StringBuilder out parameters but are saved as
            /// plain strings, so a read-modify-save round trip converts them with ToString() in
            /// between.
            /// </summary>
            void GetConflictMgrData(out List<ConflictResourceRecord> conflictTable,
                                    out Dictionary<string, bool> installedVisaList,
                                    out Dictionary<string, bool> installedVisaNETList, 
                                    out System.Text.StringBuilder preferredVisaC, 
                                    out System.Text.StringBuilder preferredVisaNet);

            void SaveConflictMgrData(List<ConflictResourceRecord> updatedConflictTable,
                                     Dictionary<string, bool> updatedInstalledVisa,
                                     Dictionary<string, bool> updatedInstalledVisaNET, 
                                     string preferredVisaC, 
                                     string preferredVisaNet);
        }

        public interface IAutoConfigProcessor
        {
            /// <summary>
            /// A TransformManyBlock may yield zero, one or many WorkItems for each agent it
            /// receives.
            /// </summary>
            TransformManyBlock<IInterfaceAgent, WorkItem> ProcessingBlock { get; }
        }

        public interface IVerifyProcessor
        {
            /// <summary>
            /// A TransformBlock yields exactly one WorkItem for each WorkItem it receives.
            /// </summary>
            TransformBlock<WorkItem, WorkItem> ProcessingBlock { get; }
        }

        public interface IRefreshProcessor
        {
            TransformManyBlock<WorkItem, WorkItem> ProcessingBlock { get; }
        }

        public interface IModelUpdateProcessor
        {
            ActionBlock<WorkItem> ProcessingBlock { get; }
            Action<WorkItem, MergeAction> MergeDelegate { get; }
        }

        /// <summary>
        /// Combines the VISA, SICL and conflict-manager I/O contracts with IDisposable, so one
        /// client object serves all three call sets and must be disposed. Shared.Discovery resolves
        /// relative to the enclosing Agilent.ACE2 namespace.
        /// </summary>
        public interface IIORemoteClient : IDisposable, Shared.Discovery.IVisaIo, Shared.Discovery.ISiclIo, Shared.Discovery.IVisaConflictManagerIo
        {
            void Initialize();
        }

        public interface IRequestService
        {
            void RequestAutoConfig(IInterfaceAgent agent);
            void RequestDiscovery(ModelElement element);
            /// <summary>
            /// This overload takes an existing WorkItem, while the one above starts from a bare
            /// ModelElement.
            /// </summary>
            void RequestDiscovery(WorkItem work);
            void RequestVerify(ModelElement element);
            void RequestDataUpdate(WorkItem item);
            void RequestNonTraditionalDiscovery();
            IUnityContainer RequestContainer();
            AceModelRestricted RequestModel();
            void RequestPublishServerMessage(MessageRecord record);

            string GetVisaAddressByAliasName(string alias);
            bool UpdateVisaAlias(ModelDevice beforeUpdate, ModelDevice afterUpdate);
            VisaAliases GetVisaAliases();
        }

        public interface IVxiFirewireBusiness
        {
            bool LocateChassis(string siclId, CancellationToken cancellationToken);
        }

        public interface IPublishApiNotification
        {
            void PublishThis(string topic, ArgMap data);
        }

        public interface ILxiInfo
        {
            int Timeout { get; set; }
            string InfoPathOverride { get; set; }
            IoAgents.IoAgentLan.LxiInfoXml GetLxiInfo(string path);
        }
    }

    namespace ACE_Service.PrivateServices
    {
        /// <summary>
        /// The in-model methods and the data-store methods are kept apart, so changing one side
        /// does not by itself change the other. DeleteElementFromModel returns an AceModel, which
        /// matches the DeleteElementFromDataStore(AceModel) overload, and the publish methods take
        /// the MergeAction that describes the change.
        /// </summary>
        public interface IInternalServerServices
        {
            void AddNewElementToModel(ModelElement element);
            AceModel DeleteElementFromModel(ModelElement element);
            ModelVisaAlias[] DeleteVisaAliases(ModelElement element);
            void AddVisaAliasToDataStore(ModelVisaAlias alias);
            void DeleteVisaAliasFromDataStore(ModelVisaAlias alias);
            void UpdateVisaAliasInDataStore(ModelVisaAlias alias);
            bool UpdateElementInModel(ModelElement element);
            void AddNewElementToDataStore(ModelElement element);
            void DeleteElementFromDataStore(ModelElement element);
            void DeleteElementFromDataStore(AceModel model);
            void UpdateElementInDataStore(ModelElement element);
            void PublishUpdateToPublicApi(ModelElement element, MergeAction change);
            void PublishUpdateToAceApi(ModelElement element, MergeAction change);
            void PublishAcknowledgment(AcknowledgmentRequest ack);
        }
    }

    namespace BusinessLogic
    {
        /// <summary>
        /// Only SetAll is pinned to 0; the others follow implicitly, giving SetRoute 1, ClearAll 2
        /// and ClearRoute 3. Reordering the members changes their values.
        /// </summary>
        public enum TriggerActionID
        {
            SetAll = 0,
            SetRoute,
            ClearAll,
            ClearRoute
        }

        /// <summary>
        /// Note: This enumeration shall be same as the TriggerManager API error codes. 
        /// </summary>
        public enum TriggerManagerAPIErrorCode
        {
            /// <summary>
            /// The sign carries severity: 0 means success, positive values are warnings and
            /// negative values are errors. NoError aliases PXISA_Success, so both names are 0 and
            /// Enum.ToString() on 0 may return either name.
            /// </summary>
            PXISA_WarningGeneric = 1,
            PXISA_Success = 0,
            NoError = PXISA_Success,
            PXISA_ErrorGeneric = -1,
            PXISA_ErrorUnsupported = -2,
            PXISA_ErrorInvalidParameter = -3,
            PXISA_ErrorLineNotReserved = -4,
            PXISA_ErrorLineAlreadyReserved = -5,
            PXISA_ErrorConflictingRoute = -6,
            PXISA_ErrorInvalidClient = -7,
            PXISA_ErrorDisconnected = -8
        }

        /// <summary>
        /// All wrapper codes are non-negative: 0 is success, 1 is a warning, and 2 and above are
        /// errors. The numbers do not match the API codes. For example, casting
        /// PXISA_ErrorInvalidParameter (-3) to this type gives an unnamed value rather than
        /// ErrorInvalidParameter (16), so translating between the two enums needs an explicit
        /// mapping.
        /// </summary>
        public enum TriggerManagerWrapperErrorCode
        {
            Success = 0,
            GenericWarning = 1,
            ErrorGeneric = 2,
            ErrorInvalidTriggerData = 3,
            ErrorReadStaticDataFromFile = 4,
            ErrorSaveStaticDataToFile = 5,
            ErrorStaticTriggerDataFileNotAvailable = 6,
            ErrorKCETriggerManagerDataNotSet = 7,
            ErrorReadDataFromTriggerManager = 8,

            ErrorSaveDataToTriggerManager = 9,
            ErrorSaveDataToTriggerManager_LineAlreadyReserved = 10,
            ErrorSaveDataToTriggerManager_InvalidClient = 11,
            ErrorSaveDataToTriggerManager_ConflictingRoute = 12,
            ErrorSaveRoutingToTriggerManager_LineNotReserved = 13,
            ErrorSaveReservationToTriggerManager_LineNotReserved = 14,
            ErrorSaveRoutingToTriggerManager_RoutingNotSupported = 15,
            ErrorInvalidParameter = 16,
            ErrorOpenChassis = 17,
            ErrorLoadTriggerManager = 18,
            ErrorChassisDisconnected = 19,
            ErrorConflictStaticData = 20
        }

        public interface IDeviceChangeListener
        {
            /// <summary>
            /// Takes a ModelDevice that the listener may or may not act on; nothing is returned to
            /// report the outcome.
            /// </summary>
            void TryProcess(ModelDevice device);
        }
    }

}
