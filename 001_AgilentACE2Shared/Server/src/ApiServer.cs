/*
 * Maps each method name on the message bus to a handler. The handler reads the request's ArgMap,
 * works through the AceServer, its container and the agents' services, and replies with an ArgMap
 * or an error. Reads are answered directly from the model, the aliases, the stored settings or the
 * agents. Changes to the model are not made here: they are handed to the server's verify or
 * model-update pipeline as WorkItems, so the reply can come before the change lands. Handlers for
 * aliases, favourites and remote searches also publish notifications so that other clients see the
 * change. Agent-specific requests select the agent by the AgentName argument, and an agent that
 * lacks the service makes Agent throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.OtherAgents;
using Agilent.ACE2.Shared.RemoteAPI;
using Agilent.ACE2.Shared.Utilities;
using Agilent.ACE2.SharedNames;
using Agilent.Tlo.Kf.Comm;
using Connectivity.CommonOsAbstractions;
using Microsoft.Practices.Unity;

namespace Agilent.ACE2.Shared.ACE_Service
{
    /// <summary>
    /// The server's API on the bus: each method name, as the user interface calls it, and the part-001 code that
    /// answers it.
    /// </summary>
    public class ApiServer
    {
        private readonly AceServer _server;
        private readonly IUnityContainer _container;
        private readonly IAceLog _log;

        public ApiServer(AceServer server)
        {
            _server = server;
            _container = server.Container;
            // The log the server registered in its container.
            _log = _container.Resolve<IAceLog>();
        }

        /// <summary>
        /// Read through the server each time, so handlers always see the server's single model.
        /// </summary>
        private AceModel Model
        {
            get { return _server.Model; }
        }

        private VisaAliases Aliases
        {
            get { return _server.GetVisaAliases(); }
        }

        /// <summary>
        /// Builds a new table on each call. The lambdas capture this instance and resolve their
        /// services only when a request arrives.
        /// </summary>
        public ApiActions Actions()
        {
            return new ApiActions
            {
                { "ACE-ConfigurationSnapshot", p => p.Reply(ApiDataRepresentation.GetCurrentAceSnapshot(Model, Aliases.GetVisaAliases())) },
                { "InitiateRescan", InitiateRescan },

                { "Ace-GetVisaAliases", p => p.Reply(AliasMaps()) },
                { "Ace-AddOrUpdateVisaAlias", AddOrUpdateVisaAlias },
                { "Ace-DeleteVisaAlias", DeleteVisaAlias },

                { "Ace-GetVisaOptions", p => p.Reply(VisaOptions().GetVisaOptions()) },
                { "Ace-UpdateVisaOptions", p => { VisaOptions().UpdateVisaOptions(p.Args); p.Reply(new ArgMap()); } },
                { "Ace-GetKeysight488Options", p => p.Reply(new ArgMap { { "Agilent488Enabled", Nonconfig().GetIolsInfo("Agilent488Enabled", true) } }) },
                { "Ace-UpdateKeysight488Options", UpdateKeysight488Options },
                { "Ace-GetVisa64BitGeneralSettings", GetVisa64BitGeneralSettings },
                { "Ace-UpdateVisa64BitGeneralSettings", UpdateVisa64BitGeneralSettings },
                { "Ace-GetIols32BitVisaStatus", p => p.Reply(new ArgMap { { "Iols32BitVisaStatus", Iols32BitVisa.Status.ToString() } }) },

                { "Ace-GetInstrumentFavoriteSetting", p => p.Reply(FavoriteReply(p.Args.GetString("UniqueInstrumentIdentity", string.Empty))) },
                { "Ace-ChangeInstrumentFavoriteSetting", ChangeInstrumentFavoriteSetting },

                { "Ace-GetUsedLUs", GetUsedLUs },
                { "Ace-GetUsedInterfaceids", GetUsedInterfaceIds },

                { "Ace-GetManuallyAddableDevices", p => p.Reply(new ArgMap { { "ManuallyAddableDevices", AgentDeviceList((a, m) => a.GetManuallyAddableDevices(m)) } }) },
                { "Ace-GetManualAddParameters", p => p.Reply(new ArgMap { { "DeviceParameters", ManualAgent(p.Args).GetManualAddParameters(p.Args.GetString("DeviceIdentifier", string.Empty), Model) } }) },
                { "Ace-AddOrUpdateDeviceManually", AddOrUpdateDeviceManually },
                { "Ace-GetManuallyEditableDevices", p => p.Reply(new ArgMap { { "ManuallyEditableDevices", AgentDeviceList((a, m) => a.GetManuallyEditableDevices(m)) } }) },
                { "Ace-GetManualEditParameters", p => p.Reply(new ArgMap { { "DeviceParameters", ManualAgent(p.Args).GetEditableParameters(p.Args.GetString("DeviceIdentifier", string.Empty), Model) } }) },
                { "Ace-ModifyManualDeviceParameters", ModifyManualDeviceParameters },
                { "Ace-VerifyDeviceManually", VerifyDeviceManually },
                { "Ace-DeleteInstrument", DeleteInstrument },

                { "Ace-RenumberChassis", RenumberChassis },
                { "Ace-DeleteChassis", DeleteChassis },
                { "Ace-GetActivePXIResourceManager", p => p.Reply(new ArgMap { { "PXIActiveResourceManager", PxiManagers().GetActiveResourceManager() } }) },
                { "Ace-SetActivePXIResourceManager", p => Result(p, PxiManagers().SetActiveResourceManager(p.Args.GetString("PXIActiveResourceManager", string.Empty))) },
                { "Ace-GetGenericPXITriggerManager", p => p.Reply(new ArgMap { { "PXIGenericTriggerManager", PxiManagers().GetActiveTriggerManager() } }) },
                { "Ace-SetGenericPXITriggerManager", p => Result(p, PxiManagers().SetActiveTriggerManager(p.Args.GetString("PXIGenericTriggerManager", string.Empty))) },
                { "Ace-GetInstalledPXIResourceManagers", p => p.Reply(new ArgMap { { "PXIInstalledResourceManagers", new ArgList(PxiManagers().InstalledResourceManagers) } }) },
                { "Ace-GetInstalledPXITriggerManagers", p => p.Reply(new ArgMap { { "PXIInstalledTriggerManagers", new ArgList(PxiManagers().InstalledTriggerManagers) } }) },
                { "Ace-GetTriggerInformation", GetTriggerInformation },
                { "Ace-UpdateTriggerInformation", UpdateTriggerInformation },
                { "Ace-LocateVxiFirewireChassis", LocateVxiFirewireChassis },

                { "Ace-FindRemoteDevices", FindRemoteDevices },
                { "Ace-CancelRemoteFind", p => { RemoteFinder(p.Args).CancelFind(); p.Reply(new ArgMap()); } },

                { "Ace-GetDriversAvailableForDownload", p => p.Reply(_container.Resolve<IDriverDownloadAvailableController>().GetDriverAvailableForDownloadArgMap()) },
                { "Ace-RequestIviDriversUpdate", RequestIviDriversUpdate },
                { "Ace-GetIolsUpdateInfo", p => p.Reply(VersionUpdates().GetVersionUpdateArgMap()) },
                { "Ace-IolsUpdateDisableChecks", p => { VersionUpdates().DisableIolsUpdateChecks = p.Args.GetBool("IolsUpdateDisableChecks", false); p.Reply(VersionUpdates().GetVersionUpdateArgMap()); } },
                { "Ace-IolsUpdateGetVersion", IolsUpdateGetVersion },

                { "Ace-GetInstrumentModelInformation", p => p.Reply(InstrumentInfo().DoGetInstrumentModelInfo(p.Args.GetString("Model", string.Empty)) ?? new ArgMap()) },
                { "Ace-IsTimeForInstrumentInfoUpdateCheck", p => p.Reply(new ArgMap { { "IsTimeForCheck", InstrumentInfo().IsTimeToCheckForUpdates() } }) },
                { "Ace-UpdateInstrumentInfoIfNewerAvailable", UpdateInstrumentInfoIfNewerAvailable },
                { "Ace-GetAdvertisementMessages", GetAdvertisementMessages },

                { "Ace-GetRemoteIoServerSettings", p => p.Reply(RemoteIoServer().GetEditableParameters(string.Empty, Model)) },
                { "Ace-UpdateRemoteIoServerSettings", UpdateRemoteIoServerSettings },
            };
        }

        #region helpers

        /// <summary>
        /// Each call reads the store again; a change to the returned object persists only if it is
        /// passed to SaveNonconfigData.
        /// </summary>
        private NonconfigData Nonconfig()
        {
            return _container.Resolve<INonconfigDataManager>().GetNonconfigData();
        }

        private VisaOptions VisaOptions()
        {
            // A new VisaOptions for each call, working on the registered non-configuration
            // manager.
            return new VisaOptions(_log, _container.Resolve<INonconfigDataManager>());
        }

        private ChassisActiveResourceAndTriggerManagers PxiManagers()
        {
            // A new helper for each call, built from the server settings.
            return new ChassisActiveResourceAndTriggerManagers(_server.Settings, _log);
        }

        private IIolsVersionUpdateController VersionUpdates()
        {
            return _container.Resolve<IIolsVersionUpdateController>();
        }

        private InternalAgentInstrumentInfo InstrumentInfo()
        {
            return _container.Resolve<InternalAgentInstrumentInfo>();
        }

        private IManuallyAdd RemoteIoServer()
        {
            // A fixed agent name, so both remote I/O server methods fail through Agent if that
            // agent was not loaded.
            return Agent<IManuallyAdd>("IoAgentRemoteIoServer");
        }

        /// <summary>The named agent's service; an unknown agent is an error.</summary>
        private T Agent<T>(string agentName) where T : class
        {
            // Unlike ResolveAgent, a missing service throws here, so the handler fails instead of
            // replying with nothing.
            T agent = _server.ResolveAgent<T>(agentName);
            if (agent == null)
            {
                throw new ArgumentException(string.Format("No agent '{0}' offers {1}", agentName, typeof(T).Name));
            }
            return agent;
        }

        private IManuallyAdd ManualAgent(ArgMap args)
        {
            // A missing AgentName becomes an empty string, which ResolveAgent turns into null and
            // Agent into an exception.
            return Agent<IManuallyAdd>(args.GetString("AgentName", string.Empty));
        }

        private IFindAvailableRemoteDevices RemoteFinder(ArgMap args)
        {
            return Agent<IFindAvailableRemoteDevices>(args.GetString("AgentName", string.Empty));
        }

        /// <summary>
        /// Walks the agents in load order; each agent that offers IManuallyAdd adds one entry for
        /// each name its list returns, and a null list counts as empty. For example, if agent A
        /// returns ["x", "y"], the result is {AgentName: A, DeviceIdentifier: x} followed by the
        /// same for y.
        /// </summary>
        private ArgList AgentDeviceList(Func<IManuallyAdd, AceModelRestricted, List<string>> list)
        {
            var result = new ArgList();
            foreach (IBasicAgent agent in _server.Agents)
            {
                IManuallyAdd manual = _server.ResolveAgent<IManuallyAdd>(agent.AgentId);
                if (manual == null)
                {
                    continue;
                }
                foreach (string name in list(manual, Model) ?? new List<string>())
                {
                    result.Add(new ArgMap { { "AgentName", agent.AgentId }, { "DeviceIdentifier", name } });
                }
            }
            return result;
        }

        private static void Result(ServiceParameters p, int result)
        {
            // Any nonzero code is an error that names the method and the code, for example
            // "Ace-SetActivePXIResourceManager failed with 3"; zero gives an empty reply.
            if (result != 0)
            {
                p.Error(string.Format("{0} failed with {1}", p.Method, result));
                return;
            }
            p.Reply(new ArgMap());
        }

        /// <summary>
        /// Every alias appears in the VISA map, and only aliases with a SICL target appear in the
        /// SICL map. An alias with a repeated name overwrites the earlier entry.
        /// </summary>
        private ArgMap AliasMaps()
        {
            var visaMap = new ArgMap();
            var siclMap = new ArgMap();
            foreach (ModelVisaAlias alias in Aliases.GetVisaAliases())
            {
                visaMap[alias.Name] = alias.VisaTarget;
                if (!string.IsNullOrEmpty(alias.SiclTarget))
                {
                    siclMap[alias.Name] = alias.SiclTarget;
                }
            }
            return new ArgMap { { "AliasVisaAliases", visaMap }, { "AliasSiclAliases", siclMap } };
        }

        private void Publish(string topic, ArgMap data)
        {
            // The publisher is a container singleton, so every topic goes out through one
            // instance.
            _container.Resolve<IPublishApiNotification>().PublishThis(topic, data);
        }

        #endregion

        #region API methods

        private void InitiateRescan(ServiceParameters p)
        {
            // The acknowledgment is read before the scan is queued. The reply goes out at once,
            // and the outcome arrives later as a published acknowledgment; it is indeterminate if
            // a scan is already running.
            AcknowledgmentRequest ack = ApiDataRepresentation.GetAcknowledgmentInfo(p.Args);
            Task.Run(() => _server.Scan(ack));
            p.Reply(new ArgMap());
        }

        /// <summary>
        /// Adds an alias, re-targets it (same name) or renames it (AliasOldName); the store refuses an alias without a
        /// name, and then the aliases are left as they were.
        /// </summary>
        private void AddOrUpdateVisaAlias(ServiceParameters p)
        {
            string name = p.Args.GetString("AliasName", null);
            string oldName = p.Args.GetString("AliasOldName", null);
            // Looks up the old name when renaming and the new name otherwise. When both are
            // missing, the empty string is used, which the next steps treat as a new alias.
            ModelVisaAlias old = Aliases.GetVisaAliasByAliasName(oldName ?? name ?? string.Empty);
            var alias = new ModelVisaAlias
            {
                Name = name,
                VisaTarget = p.Args.GetString("AliasVisaId", old == null ? string.Empty : old.VisaTarget) ?? string.Empty,
                SiclTarget = p.Args.GetString("AliasSiclId", old == null ? string.Empty : old.SiclTarget) ?? string.Empty
            };
            // Same name: the alias keeps its persistent id, so the store updates the existing
            // record.
            if (old != null && old.Name == name)
            {
                alias.PersistentId = old.PersistentId;
                _server.UpdateVisaAliasInDataStore(alias);
            }
            else
            {
                // A new or renamed alias is stored first. On a rename, the old alias is then
                // removed from memory and from the store. When AliasOldName names no alias, this
                // is a plain add.
                _server.AddVisaAliasToDataStore(alias);
                if (old != null && oldName != null)
                {
                    Aliases.DeleteVisaAlias(old);
                    _server.DeleteVisaAliasFromDataStore(old);
                }
            }
            // Memory changes only after the store calls return; then every client receives the
            // full alias maps.
            Aliases.AddVisaAlias(alias);
            Publish("Ace-AliasUpdated", AliasMaps());
            p.Reply(new ArgMap());
        }

        private void DeleteVisaAlias(ServiceParameters p)
        {
            // An unknown name still gets an empty success reply, and nothing is published.
            ModelVisaAlias alias = Aliases.GetVisaAliasByAliasName(p.Args.GetString("AliasName", string.Empty));
            if (alias != null)
            {
                Aliases.DeleteVisaAlias(alias);
                _server.DeleteVisaAliasFromDataStore(alias);
                Publish("Ace-AliasUpdated", AliasMaps());
            }
            p.Reply(new ArgMap());
        }

        private void UpdateKeysight488Options(ServiceParameters p)
        {
            var manager = _container.Resolve<INonconfigDataManager>();
            NonconfigData data = manager.GetNonconfigData();
            // Stored in the bool's string form; true when the argument is absent.
            data.AddIolsInfo("Agilent488Enabled", p.Args.GetBool("Agilent488Enabled", true).ToString());
            manager.SaveNonconfigData(data);
            p.Reply(new ArgMap());
        }

        private void GetVisa64BitGeneralSettings(ServiceParameters p)
        {
            List<ConflictResourceRecord> table;
            Dictionary<string, bool> visaC, visaNet;
            StringBuilder preferredC, preferredNet;
            // Fills the conflict table, the installed VISA libraries for C and .NET, and the
            // preferred library of each.
            _container.Resolve<IVisaConflictMgrData>().GetConflictMgrData(out table, out visaC, out visaNet, out preferredC, out preferredNet);
            var records = new ArgMap();
            foreach (ConflictResourceRecord record in table)
            {
                // Keyed by interface name; each entry holds that interface's C and .NET lists.
                records[record.InterfaceName] = new ArgMap
                {
                    { "IntfVisaCList", ToArgMap(record.VisaCRecords) },
                    { "IntfVisaNetList", ToArgMap(record.VisaNetRecords) }
                };
            }
            p.Reply(new ArgMap
            {
                { "ConflictIntfRecords", records },
                { "InstalledVisaC", ToArgMap(visaC) },
                { "PreferredVisaC", preferredC.ToString() },
                { "InstalledVisaNet", ToArgMap(visaNet) },
                { "PreferredVisaNet", preferredNet.ToString() }
            });
        }

        private void UpdateVisa64BitGeneralSettings(ServiceParameters p)
        {
            var table = new List<ConflictResourceRecord>();
            ArgMap records = p.Args.GetArgMap("ConflictIntfRecords", new ArgMap());
            // The keys are treated as strings; each becomes the name of one conflict record.
            foreach (string name in records.Keys.Cast<string>())
            {
                ArgMap record = records.GetArgMap(name, new ArgMap());
                table.Add(new ConflictResourceRecord
                {
                    InterfaceName = name,
                    VisaCRecords = FromArgMap(record.GetArgMap("IntfVisaCList", new ArgMap()), v => Convert.ToInt32(v)),
                    VisaNetRecords = FromArgMap(record.GetArgMap("IntfVisaNetList", new ArgMap()), v => Convert.ToInt32(v))
                });
            }
            // The installed flags go through Convert.ToBoolean; the preferred names default to
            // empty strings.
            _container.Resolve<IVisaConflictMgrData>().SaveConflictMgrData(table,
                FromArgMap(p.Args.GetArgMap("InstalledVisaC", new ArgMap()), v => Convert.ToBoolean(v)),
                FromArgMap(p.Args.GetArgMap("InstalledVisaNet", new ArgMap()), v => Convert.ToBoolean(v)),
                p.Args.GetString("PreferredVisaC", string.Empty), p.Args.GetString("PreferredVisaNet", string.Empty));
            p.Reply(new ArgMap());
        }

        private static ArgMap ToArgMap<T>(Dictionary<string, T> values)
        {
            var map = new ArgMap();
            foreach (var entry in values)
            {
                map[entry.Key] = entry.Value;
            }
            return map;
        }

        private static Dictionary<string, T> FromArgMap<T>(ArgMap map, Func<object, T> convert)
        {
            // Keys are unique in the map, so ToDictionary gets no duplicates.
            return map.Keys.Cast<string>().ToDictionary(k => k, k => convert(map[k]));
        }

        private ArgMap FavoriteReply(string id)
        {
            FavoriteValue value = _container.Resolve<IFavoriteSettings>().GetInstrumentFavoriteSettingValue(id);
            return new ArgMap
            {
                { "UniqueInstrumentIdentity", id },
                { "InstrumentFavoriteSetting", FavoriteConversion.GenerateInstrumentFavoriteSettingRepresentation(value) }
            };
        }

        private void ChangeInstrumentFavoriteSetting(ServiceParameters p)
        {
            string id = p.Args.GetString("UniqueInstrumentIdentity", string.Empty);
            _container.Resolve<IFavoriteSettings>().SetInstrumentFavoriteSetting(id, p.Args.GetString("InstrumentFavoriteSetting", string.Empty));
            ArgMap reply = FavoriteReply(id);
            // The reply is read back from the settings after the change, so both the notification
            // and the reply carry the stored value.
            Publish("Ace-FavoritesUpdated", new ArgMap { { "FavoriteID", id }, { "FavoriteValue", reply["InstrumentFavoriteSetting"] } });
            p.Reply(reply);
        }

        /// <summary>The logical units the interfaces of the model hold.</summary>
        private void GetUsedLUs(ServiceParameters p)
        {
            var lus = new ArgList();
            var luManager = _container.Resolve<LUManager>();
            // OfType skips interface elements that are not ModelInterface.
            foreach (ModelInterface intf in Model.GetInterfaces().OfType<ModelInterface>())
            {
                int lu;
                // A LogicalUnit is counted only if the manager holds it and it parses as an
                // integer, and repeated values are listed once. For example, "7" held by two
                // interfaces gives one 7, and a non-numeric value is skipped.
                if (luManager.ContainsLu(intf.LogicalUnit) && int.TryParse(intf.LogicalUnit, out lu) && !lus.Contains(lu))
                {
                    lus.Add(lu);
                }
            }
            p.Reply(ApiDataRepresentation.MakeLuAssignmentsReturn(lus));
        }

        /// <summary>The VISA and SICL names of the interfaces, pairwise.</summary>
        private void GetUsedInterfaceIds(ServiceParameters p)
        {
            var visaIds = new ArgList();
            var siclIds = new ArgList();
            foreach (ModelInterface intf in Model.GetInterfaces().OfType<ModelInterface>())
            {
                // A null id becomes an empty string, so both lists keep the same length and index
                // i refers to the same interface in each.
                visaIds.Add(intf.VisaInterfaceId ?? string.Empty);
                siclIds.Add(intf.SiclInterfaceId ?? string.Empty);
            }
            p.Reply(new ArgMap { { "VisaInterfaceIds", visaIds }, { "SiclInterfaceIds", siclIds } });
        }

        /// <summary>
        /// Builds the element the agent describes with the parameters and hands it to verification and the model; the
        /// acknowledgment, if asked for, is published once it is merged.
        /// </summary>
        private void AddOrUpdateDeviceManually(ServiceParameters p)
        {
            IManuallyAdd agent = ManualAgent(p.Args);
            ModelElement element = agent.ConstructElement(p.Args.GetString("DeviceIdentifier", string.Empty), p.Args.GetArgMap("DeviceParameters", new ArgMap()), Model);
            if (element == null)
            {
                p.Error("The agent could not build the element from the parameters");
                return;
            }
            // A parent id that names no element in the model is refused before any work is queued;
            // an element without a parent id passes.
            if (!string.IsNullOrEmpty(element.ParentId) && Model.FindElementById(element.ParentId) == null)
            {
                p.Error("The required host interface is missing");
                return;
            }
            // The work carries the agent and the acknowledgment through verification to the model
            // update.
            var work = new WorkItem(element, WorkItemIntent.NormalItemProcessing, agent as IBasicAgent)
            {
                Acknowledgment = ApiDataRepresentation.GetAcknowledgmentInfo(p.Args)
            };
            _server.RequestVerify(work);
            // The reply is sent before verification ends and carries the ids the constructed
            // element has now.
            p.Reply(new ArgMap { { "PersistentId", element.PersistentId }, { "VisaAddress", element.VisaName } });
        }

        private void ModifyManualDeviceParameters(ServiceParameters p)
        {
            ModelElement element = Model.FindElementById(p.Args.GetString("PersistentId", string.Empty));
            if (element == null)
            {
                p.Error("No element has this PersistentId");
                return;
            }
            // A copy is edited, so the model's instance stays unchanged until the model-update
            // stage replaces it. Only Description is taken from the request, and it defaults to
            // the current value.
            ModelElement copy = element.MakeCopy();
            copy.Description = p.Args.GetString("Description", copy.Description);
            _server.RequestDataUpdate(new WorkItem(copy, WorkItemIntent.NormalItemProcessing));
            p.Reply(new ArgMap());
        }

        /// <summary>Verifies the element the parameters describe, without adding it to the model.</summary>
        private void VerifyDeviceManually(ServiceParameters p)
        {
            string agentName = p.Args.GetString("AgentName", string.Empty);
            ModelElement element = Agent<IManuallyAdd>(agentName).ConstructElement(p.Args.GetString("DeviceIdentifier", string.Empty), p.Args.GetArgMap("DeviceParameters", new ArgMap()), Model);
            if (element == null)
            {
                p.Error("The agent could not build the element from the parameters");
                return;
            }
            // The agent's manual-verify strategy is preferred. Otherwise its normal verify
            // strategy is used, which must exist because Agent throws.
            IManuallyVerifyStrategy manual = _server.ResolveAgent<IManuallyVerifyStrategy>(agentName);
            ModelElement verified = manual != null ? manual.DoManuallyVerify(element, Model) : Agent<IVerifyStrategy>(agentName).DoVerify(element, Model);
            var reply = new ArgMap();
            var device = verified as ModelDevice;
            if (device != null)
            {
                // The status and failure reason come from the instrument representation, built
                // with no aliases and no merge action.
                ArgMap representation = ApiDataRepresentation.MakeSingleAceInstrumentRepresentation(device, MergeAction.NoAction, null);
                reply["VerifyStatus"] = representation.GetString("DisplayState", Ace2ApiConstants.DisplayState_Unknown);
                reply["VerifyDetails"] = representation.GetString("FailedReason", string.Empty);
                // Identity fields are joined by commas, for example "Maker,Model1,123,1.0".
                reply["VerifyIdentity"] = string.Join(",", device.Manufacturer, device.ModelNumber, device.SerialNumber, device.FirmwareRevision);
            }
            else
            {
                // A null result counts as failed, with empty details and identity.
                bool failed = verified == null || verified.Failed;
                reply["VerifyStatus"] = failed ? Ace2ApiConstants.DisplayState_Failed : Ace2ApiConstants.DisplayState_Verified;
                reply["VerifyDetails"] = verified == null ? string.Empty : verified.FailedReason;
                reply["VerifyIdentity"] = verified == null ? string.Empty : verified.VisaName;
            }
            p.Reply(reply);
        }

        /// <summary>The agent decides what deleting means (by default the element marked deleted); the model update does it.</summary>
        private void DeleteInstrument(ServiceParameters p)
        {
            string id = p.Args.GetString("PersistentId", string.Empty);
            ModelElement element = Model.FindElementById(id);
            if (element == null)
            {
                p.Error("No element has this PersistentId");
                return;
            }
            IManuallyAdd agent = _server.ResolveAgent<IManuallyAdd>(element.AgentName);
            // DefaultDeleteAction handles elements whose agent offers no IManuallyAdd. Null
            // entries in the returned list are skipped, and each change goes to the model update.
            List<ModelElement> changes = agent != null ? agent.DeleteDevice(id, Model) : DefaultDeleteAction.DefaultDeleteDevice(id, Model);
            foreach (ModelElement change in changes.Where(c => c != null))
            {
                _server.RequestDataUpdate(new WorkItem(change, WorkItemIntent.NormalItemProcessing));
            }
            p.Reply(new ArgMap());
        }

        private void RenumberChassis(ServiceParameters p)
        {
            // Both chassis numbers default to -1 when absent. A non-empty string returned by the
            // renumbering is the failure message.
            string error = new ChassisRenumber(_server.Settings, _log).RenumberOneChassis(p.Args.GetInt("OldChassisNumber", -1), p.Args.GetInt("NewChassisNumber", -1));
            if (!string.IsNullOrEmpty(error))
            {
                p.Error(error);
                return;
            }
            // A resource-manager enumeration is requested only after a successful change; the
            // delete handler does the same.
            new RestartAgilentPxiResourceManager(_log).RequestEnumeration();
            p.Reply(new ArgMap());
        }

        private void DeleteChassis(ServiceParameters p)
        {
            int chassis = p.Args.GetInt("ChassisNumber", -1);
            if (!new ChassisDelete(_server.Settings, _log).DeleteChassisInstance(chassis))
            {
                p.Error(string.Format("Chassis {0} could not be deleted", chassis));
                return;
            }
            new RestartAgilentPxiResourceManager(_log).RequestEnumeration();
            p.Reply(new ArgMap());
        }

        /// <summary>The chassis' trigger buses as the trigger manager and the saved configuration give them; an error is told in the reply.</summary>
        private void GetTriggerInformation(ServiceParameters p)
        {
            // Passing Success lets only the load's own result decide the error string.
            p.Reply(TriggerInformation(p.Args.GetInt("ChassisNumber", -1), TriggerManagerWrapperErrorCode.Success));
        }

        /// <summary>Saves the reservations and routes, then answers with the chassis' trigger buses read again.</summary>
        private void UpdateTriggerInformation(ServiceParameters p)
        {
            int chassis = p.Args.GetInt("ChassisNumber", -1);
            List<TriggerBus> buses = ApiDataRepresentation.DecodeTriggerInformation(p.Args.GetArgList("TriggerInformation", new ArgList()));
            bool supportRouting;
            // The result of the save is passed on, so a failed save is reported even if the reload
            // succeeds.
            TriggerManagerWrapperErrorCode saved = new PXITriggerManagerWrapper().SaveTriggerInformation(chassis, buses, out supportRouting);
            p.Reply(TriggerInformation(chassis, saved));
        }

        private static ArgMap TriggerInformation(int chassis, TriggerManagerWrapperErrorCode earlier)
        {
            var buses = new List<TriggerBus>();
            bool supportRouting;
            TriggerManagerWrapperErrorCode result = new PXITriggerManagerWrapper().LoadTriggerInformation(chassis, buses, out supportRouting);
            // A failure from an earlier step wins over the load's code; the buses and the routing
            // flag still come from the load.
            if (earlier != TriggerManagerWrapperErrorCode.Success)
            {
                result = earlier;
            }
            return new ArgMap
            {
                { "TriggerInformation", ApiDataRepresentation.EncodeTriggerInformation(buses) },
                { "TriggerMgrAPIErrorString", result == TriggerManagerWrapperErrorCode.Success ? string.Empty : Utility.ErrorCodeToString(result) },
                { "RoutingSupported", supportRouting }
            };
        }

        private void LocateVxiFirewireChassis(ServiceParameters p)
        {
            string sicl = p.Args.GetString("SiclAddress", string.Empty);
            // Uses the server's cancellation token, so the search stops on shutdown.
            if (!_container.Resolve<IVxiFirewireBusiness>().LocateChassis(sicl, _server.Cancellation))
            {
                p.Error(string.Format("Chassis {0} could not be located", sicl));
                return;
            }
            p.Reply(new ArgMap());
        }

        /// <summary>Searches with the named agent; each server found on the way is published as search status.</summary>
        private void FindRemoteDevices(ServiceParameters p)
        {
            IFindAvailableRemoteDevices finder = RemoteFinder(p.Args);
            ArgMap parameters = p.Args.GetArgMap("DeviceParameters", new ArgMap());
            FindScope scope;
            // A missing or unrecognized FindScope falls back to interfaces and instruments.
            // Enum.TryParse also accepts numeric strings.
            if (!Enum.TryParse(parameters.GetString("FindScope", string.Empty), out scope))
            {
                scope = FindScope.InterfacesAndInstruments;
            }
            // The progress target is set before the search, so servers found during FindDevices
            // are published while this call blocks.
            finder.PublishProgressMessageTarget(info => Publish("AceRemoteDeviceSearchStatus", ApiDataRepresentation.EncodeSingleRemoteInfo(info)));
            // "lan" is the local SICL LAN name when none is given; a null result is answered as an
            // empty list.
            List<RemoteInfo> found = finder.FindDevices(scope, parameters.GetString("LocalSiclLanName", "lan"));
            p.Reply(new ArgMap { { "RemoteDevices", ApiDataRepresentation.EncodeRemoteInfo(found ?? new List<RemoteInfo>()) } });
        }

        /// <summary>Lists the installed drivers again; the new lists are published (DriverUpdates) and answered.</summary>
        private void RequestIviDriversUpdate(ServiceParameters p)
        {
            var drivers = _container.Resolve<InternalAgentIviDrivers>();
            drivers.DriverUpdateRequest();
            // The reply is built from the lists the driver agent holds after the request.
            p.Reply(ApiDataRepresentation.IviDriversToArgMap(drivers.GetAllIviDrivers(), drivers.GetAllSfpDrivers()));
        }

        private void IolsUpdateGetVersion(ServiceParameters p)
        {
            // The skip flag changes only when the argument is present; otherwise the call only
            // reads.
            if (p.Args.ContainsKey("IolsUpdateSkipVersion"))
            {
                VersionUpdates().SkipIolsUpdate = p.Args.GetBool("IolsUpdateSkipVersion", false);
            }
            p.Reply(VersionUpdates().GetVersionUpdateArgMap());
        }

        private void UpdateInstrumentInfoIfNewerAvailable(ServiceParameters p)
        {
            string path = p.Args.GetString("DbPath", string.Empty);
            // An empty DbPath falls back to the instrument-information path in the server
            // settings.
            bool updated = InstrumentInfo().UpdateInstrumentInfoIfNewerAvailable(string.IsNullOrEmpty(path) ? _server.Settings.InstrumentInformationPath : path,
                p.Args.GetString("InstInfoUrl", string.Empty));
            p.Reply(new ArgMap { { "Updated", updated } });
        }

        /// <summary>The messages the agents advertise now (mitigations and the like).</summary>
        private void GetAdvertisementMessages(ServiceParameters p)
        {
            var messages = new ArgList();
            foreach (IAdvertiseMessages agent in _server.ResolveAgents<IAdvertiseMessages>())
            {
                // Every agent appends to one list, in the order the agents were loaded.
                ApiDataRepresentation.GenerateAdvertisedMessages(messages, agent.GetAnnouncements(Model));
            }
            p.Reply(new ArgMap { { "AgentAnnouncements", messages } });
        }

        /// <summary>Rebuilds the remote I/O server's interface from the settings and hands it to the model update.</summary>
        private void UpdateRemoteIoServerSettings(ServiceParameters p)
        {
            // The whole request is passed as the parameters, unlike manual adds, which pass only
            // DeviceParameters.
            ModelElement element = RemoteIoServer().ConstructElement(p.Args.GetString("DeviceIdentifier", string.Empty), p.Args, Model);
            if (element == null)
            {
                p.Error("The remote I/O server settings could not be read");
                return;
            }
            // Goes straight to the model update without verification.
            _server.RequestDataUpdate(new WorkItem(element, WorkItemIntent.NormalItemProcessing));
            p.Reply(new ArgMap());
        }

        #endregion
    }
}
