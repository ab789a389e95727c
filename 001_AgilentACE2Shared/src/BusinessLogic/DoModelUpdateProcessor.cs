/*
 * Applies discovery and request results to the ACE model through two dataflow blocks.
 * DoVerifyProcessor's TransformBlock asks each element's agent to complete its WorkItem, up to 20
 * at a time. DoModelUpdateProcessor's ActionBlock merges each item using an agent-supplied
 * IMergeStrategy, or else a default decision table that compares the item with the golden model by
 * persistent ID and VISA equivalence. Both merge paths end in MergeDelegate. It writes to the
 * model and data store through IInternalServerServices, moves logical-unit, VISA and SICL ID
 * reservations, and settles the item's acknowledgment and tracking. It then notifies agents and
 * publishes changes. A conflict over a VISA ID that is already in use is settled by resubmitting
 * two new work items rather than merging in place.
 */
using Agilent.ACE2.Shared.ACE_Service.PrivateServices;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Connectivity.CommonOsAbstractions;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    /// <summary>
    /// This class implements IModelUpdateProcessor which supports deciding what to do with new
    /// information following the execution of a discovery or request.
    /// </summary>
	public class DoModelUpdateProcessor : IModelUpdateProcessor
	{
        #region Ctor

        /// <summary>
        /// This constructor creates a new ActionBlock which will be used to create the
        /// processing network which will support the decision action.
        /// </summary>
        /// <param name="ct">A concurrency CancellationToken to use</param>
        /// <param name="scheduler">The concurrence TaskScheduler to use</param>
        /// <param name="workingModel">This is a reference to the working model proper. It is a
        ///     AceModelRestricted item becuase no acceptance of the to-be-added element can be
        ///     performed here. To add items to the working model, this processor should use the
        ///     Intenal Services interface</param>
        /// <param name="goldenModel">This is a reference to the golden model proper.</param>
        /// <param name="server">
        ///     An Interface_Definitions.IServices service reference. This is the public interface.
        /// </param>
        /// <param name="log">Reference to a log object</param>
        public DoModelUpdateProcessor(CancellationToken ct, TaskScheduler scheduler,
            AceModelRestricted workingModel, AceModel goldenModel, IRequestService server, IAceLog log)
        {
            // The golden model is the reference that every default merge decision and ID lookup in
            // this class consults; the working model is only handed on to agent merge strategies.
            this._goldenModel = goldenModel;
            this._server = server;
            // The cast yields null when the server does not implement IInternalServerServices;
            // MergeDelegate then returns at once, touching neither the model nor the
            // acknowledgment.
            this._serverInternal = this._server as IInternalServerServices;
            var container = server.RequestContainer();
            _log = log;
            // The update path hands each updated element, cast to ModelDevice, to this manager
            // before the model is written.
            _deviceListenerManager = new DeviceChangeListenerManager(container, _goldenModel);
            // Resolution runs in order, so a failure on the LU manager also leaves both ID
            // managers null; DefaultMerge, DeleteInterfaceInformation and
            // UpdateInterfaceInformation check each manager for null before using it.
            try
            {
                _luManager = container.Resolve<LUManager>();
                _visaIdManager = container.Resolve<InterfaceIdManager>("VISAInterfaceIds");
                _siclIdManager = container.Resolve<InterfaceIdManager>("SICLInterfaceIds");
            }
            catch { }

            // The block keeps the dataflow default of one item at a time, so merges into the model
            // and the ID managers run one after another; exceptions are caught inside so that one
            // bad item does not fault the block and stop later items.
            this._block = new ActionBlock<WorkItem>(wd =>
            {
                try
                {
                    // Null items and items without an element are dropped with no acknowledgment
                    // and no tracking removal.
                    if (wd == null || wd.Element == null)
                        return;
                    //    WorkItemIntent.ForceDelete mean intent is special handling
                    if (wd.Intent == WorkItemIntent.ForceDelete)
                    {
                        // ForceDelete skips both the agent strategy and the decision table: the
                        // element is flagged deleted, committed as a DeleteElement, and then has
                        // its interface IDs released.
                        wd.Element.Deleted = true;
                        DeleteAnElement(wd, MergeAction.DeleteElement);
                        return;
                    }
                    // An agent strategy takes precedence over the default table; it receives the
                    // working model and MergeDelegate so its own decision can be committed through
                    // the shared sequence.
                    IMergeStrategy agentMergeStrategy = GetMergeAgent(server, wd);
                    //default strategy based on delete and failed flags
                    if (agentMergeStrategy == null)
                    {
                        DefaultMerge(wd);
                        return;
                    }
                    if (_log != null)
                    {
                        _log.Message(String.Format("Using Agent supplied merge for {0}",
                                                   wd.Element.VisaName), "DoModelUpdateProcessor");
                    }
                    agentMergeStrategy.DoMerge(wd, workingModel, this.MergeDelegate);
                }
                catch (Exception ex)
                {
                    // On failure the element's tracking is still removed so it does not stay
                    // tracked, but the acknowledgment is not settled here.
                    if (wd.Tracker != null)
                    {
                        wd.Tracker.RemoveTracking(wd.Element);
                    }
                    if (_log != null)
                    {
                        string errmsg = string.Format("Error trapped during DoModelUpdate of element {0}. Error:\n{1}",
                                                      wd.Element.VisaName, ex.Message);
                        _log.Error(errmsg, "DoModelUpdateProcessor");
                    }
                }
            }, new ExecutionDataflowBlockOptions
            {
                CancellationToken = ct,
                TaskScheduler = scheduler,
            });
		}
        #endregion

        /// <summary>
        /// Releases any IDs a resubmitted item was told to free, derives an action from the golden
        /// model with DetermineMergeActions, and routes it: deletions and normal removals also
        /// release the element's interface IDs, and every other action goes straight to
        /// MergeDelegate.
        /// </summary>
        private void DefaultMerge(WorkItem wd)
        {
            // ManualReleaseVisaId and ManualReleaseSiclId are set by AutoConfigSpecialHandling on
            // the resubmitted arriving interface; releasing them before the merge frees those IDs
            // so AddInterfaceInformation can reserve them for this element.
            if (_visaIdManager != null)
                _visaIdManager.ReleaseInterfaceId(wd.ManualReleaseVisaId);
            if (_siclIdManager != null)
                _siclIdManager.ReleaseInterfaceId(wd.ManualReleaseSiclId);
            // DetermineMergeActions returns null only for a missing item or element, which the
            // processing block has already rejected, so the tuple is used without a null check;
            // for NoAction the work item is a copy with Pig intent.
            var wi_action = DetermineMergeActions(wd, _goldenModel);
            var work = wi_action.Item1;
            var action = wi_action.Item2;
            // NoAction is not logged, so unchanged rediscoveries add no log lines.
            if (action != MergeAction.NoAction && _log != null)
            {
                _log.Message(String.Format("Merge action (default algorithm) is {0,14} for {1}",
                    action.ToString(), work.Element.VisaName), "DoModelUpdateProcessor");
            }
            switch (action)
            {
                case MergeAction.AddElement:
                    this.MergeDelegate(work, action);
                    break;
                case MergeAction.NormalRemoveElement:
                case MergeAction.DeleteElement:
                    DeleteAnElement(work, action);
                    break;
                case MergeAction.UpdateElement:
                    this.MergeDelegate(work, action);
                    break;
                case MergeAction.NoAction:
                    // 	do not write to the data store
                    //  force acknowledgment anyway
                    this.MergeDelegate(work, action);
                    break;
                case MergeAction.Snapshot:
                // snapshot case (force discovery, do not write to the data store)
                default:
                    this.MergeDelegate(work, action);
                    break;
            }
        }

        /// <summary>
        /// MergeDelegate runs first so the model and data store change before the LU, VISA and SICL
        /// IDs go back to their managers; non-interface elements release nothing.
        /// </summary>
        private void DeleteAnElement(WorkItem work, MergeAction action)
        {
            MergeDelegate(work, action);
            DeleteInterfaceInformation(work.Element);
        }

        /// <summary>
        /// Returns the work item's agent if it implements IMergeStrategy, otherwise a strategy
        /// registered in the container under the element's agent name. An item with no agent at all
        /// gets null even if a strategy is registered, and container errors also give null; null
        /// selects DefaultMerge.
        /// </summary>
        private static IMergeStrategy GetMergeAgent(IRequestService server, WorkItem wd)
        {
            if (wd == null || wd.Agent == null)
                return null;
            var mergeAgent = wd.Agent as IMergeStrategy;

            // An empty AgentName skips the lookup, and IsRegistered guards Resolve so an
            // unregistered name falls back to DefaultMerge instead of throwing.
            if (mergeAgent == null && wd.Element.AgentName.Length > 0)
            {
                try
                {
                    if (server.RequestContainer().IsRegistered<IMergeStrategy>(wd.Element.AgentName))
                    {
                        mergeAgent = server.RequestContainer().Resolve<IMergeStrategy>(wd.Element.AgentName);
                    }
                    else
                    {
                        mergeAgent = null;
                    }
                }
                catch (Exception)
                {
                    mergeAgent = null;
                }
            }
            return mergeAgent;
        }

        #region IModelUpdateProcessor

        /// <summary>
        /// This property returns a WorkItem ActionBlock
        /// </summary>
		public ActionBlock<WorkItem> ProcessingBlock { get { return _block; } }

        /// <summary>
        /// This property returns an action to perform the merge function
        /// </summary>
		public Action<WorkItem, MergeAction> MergeDelegate
        {
            // Each read returns a new lambda over the instance fields; DefaultMerge and agent
            // strategies both commit through it, so this is the one place where model writes,
            // acknowledgments, notifications and publication are ordered.
            get
            {
                return (work, action) =>
                {
					// Without the internal server interface nothing can be written, so the item is
					// dropped silently, with no acknowledgment and its tracking left in place.
					if (_serverInternal == null)
						return;

                    if (work == null)
                        return;
                    if (work.Element == null)
                        return;
                    // Error-intent items are not merged: tracking is removed, the acknowledgment
                    // is failed, and a return receipt is still published.
                    if (work.Intent == WorkItemIntent.Error)
                    {
                        RemoveElementTracking(work);
                        if (work.Acknowledgment != null)
                        {
                            work.Acknowledgment.OperationFailed();
                        }
                        ProcessReturnReceipt(work);
                        return;
                    }
                    var intent = work.Intent;
                    // Elements gathered here are notified and published only after tracking and
                    // the receipt are settled; whether they go out at all depends on the intent
                    // switch below.
                    var publishSet = new List<ModelElement>();
                    var notifyAgentSet = new List<ModelElement>();
                    // Captured before any model change because NormalRemoveElement uses it to keep
                    // statically defined elements in the data store.
                    var statically_defined = work.Element.StaticallyDefined;
                    if (work.Acknowledgment != null)
                    {
                        // Success is signalled before the action runs; Snapshot and NoAction then
                        // also call OperationIndeterminate.
                        work.Acknowledgment.OperationSucceeded();
                    }
                    // When an arriving interface must take over a VISA ID already in use, the real
                    // work is resubmitted as two new items, so this item writes nothing and, with
                    // SpecialHandling intent, publishes nothing.
                    if (AutoConfigSpecialHandling(work))
                    {
                        action = MergeAction.SpecialHandling;
                        intent = WorkItemIntent.SpecialHandling;
                    }
                    switch (action)
                    {
                        case MergeAction.DeleteElement:
                            // DeleteElementFromModel returns a model of the removed elements; that
                            // model is removed from the data store, and every element in it is
                            // notified and published, not just the item's own element.
                            var tmpaceModel = _serverInternal.DeleteElementFromModel(work.Element);
                            _serverInternal.DeleteElementFromDataStore(tmpaceModel);
                            foreach (var tmpelement in tmpaceModel.GetAllElements())
                            {
                                notifyAgentSet.Add(tmpelement);
                                publishSet.Add(tmpelement);
                            }
                            break;
                        case MergeAction.AddElement:
                            // The parent link and interface IDs are set before the element enters
                            // the model and data store, so the stored element carries the LU and
                            // IDs the managers granted.
                            SetParentReference(work);
                            AddInterfaceInformation(work);
                            _serverInternal.AddNewElementToModel(work.Element);
                            _serverInternal.AddNewElementToDataStore(work.Element);
                            notifyAgentSet.Add(work.Element);
                            publishSet.Add(work.Element);
                            break;
                        case MergeAction.NormalRemoveElement:
                            // Same as DeleteElement, except that a statically defined element
                            // leaves the live model but stays in the data store.
                            var aceModel = _serverInternal.DeleteElementFromModel(work.Element);
                            if (!statically_defined)
                            {
                                _serverInternal.DeleteElementFromDataStore(aceModel);
                            }
                            foreach (var element in aceModel.GetAllElements())
                            {
                                notifyAgentSet.Add(element);
                                publishSet.Add(element);
                            }
                            break;
                        case MergeAction.UpdateElement:
                            SetParentReference(work);
                            // Reads the LU and IDs of the golden model's equivalent element and
                            // swaps reservations where the incoming values differ, before the
                            // model and data store are written.
                            UpdateInterfaceInformation(work, _goldenModel);
                            // Elements that are not a ModelDevice reach the listener manager as
                            // null.
                            _deviceListenerManager.TryProcessChange(work.Element as ModelDevice);
                            _serverInternal.UpdateElementInModel(work.Element);
                            _serverInternal.UpdateElementInDataStore(work.Element);
                            notifyAgentSet.Add(work.Element);
                            publishSet.Add(work.Element);
                            break;
                        // snapshot case (force discovery, do not write to the data store)
                        case MergeAction.Snapshot:
                            // Snapshot writes nothing and leaves the intent unchanged, so a
                            // Default or NormalItemProcessing snapshot reaches the notify and
                            // publish step with both sets empty.
                            if (work.Acknowledgment != null)
                            {
                                work.Acknowledgment.OperationIndeterminate();
                            }
                            break;
                        case MergeAction.NoAction:
                            //		do not write to the data store
                            if (work.Acknowledgment != null)
                            {
                                work.Acknowledgment.OperationIndeterminate();
                            }
                            // Switching to Pig suppresses notification and publication even for
                            // items that arrived with a normal intent.
                            intent = WorkItemIntent.Pig;
                            break;
                        case MergeAction.SpecialHandling:
                            break;
                    }

                    // Tracking and the return receipt are settled after the model and data store
                    // writes above, and before agents are notified or updates published.
                    RemoveElementTracking(work);
                    ProcessReturnReceipt(work);

                    // Only Default, NormalItemProcessing and ForceDelete notify agents and
                    // publish; EndTraditionalDevicesMarker instead asks the server for
                    // non-traditional discovery, and every other intent ends here.
                    switch (intent)
                    {
                        case WorkItemIntent.EndTraditionalDevicesMarker:
                            _server.RequestNonTraditionalDiscovery();
                            break;
                        case WorkItemIntent.Default:
                        case WorkItemIntent.NormalItemProcessing:
                        case WorkItemIntent.ForceDelete:
                            foreach (var notifyElement in notifyAgentSet)
                            {
                                NotifyAgentOfCommit(notifyElement, action);
                            }
                            foreach (var element in publishSet)
                            {
                                // Hidden elements are still committed and their agents notified,
                                // but they are published to neither API.
                                if (!element.Hidden)
								{
									_serverInternal.PublishUpdateToAceApi(element, action);
									_serverInternal.PublishUpdateToPublicApi(element, action);
								}
                            }
                            break;
                        case WorkItemIntent.Error:
                        case WorkItemIntent.Hydrated:
                        case WorkItemIntent.AutoConfigurePost:
                        case WorkItemIntent.Pig:
                        case WorkItemIntent.SpecialHandling:
                            break;
                    }
                };
            }
        }

        /// <summary>
        /// Notifies the agent registered for INeedDataCommitNotification under the element's
        /// AgentName of an add, delete or update; other actions and unregistered agents are
        /// ignored. Exceptions from resolving or calling the agent are logged and swallowed, so the
        /// remaining elements of the commit are still processed.
        /// </summary>
        private void NotifyAgentOfCommit(ModelElement element, MergeAction action)
        {
            if (element == null)
                return;
            var container = _server.RequestContainer();
            if (container == null)
                return;
            if (container.IsRegistered<INeedDataCommitNotification>(element.AgentName))
            {
                try
                {
                    var notifyAgent = container.Resolve<INeedDataCommitNotification>(element.AgentName);
                    if (notifyAgent == null)
                        return;
                    switch (action)
                    {
                        case MergeAction.AddElement:
                            if (this._log != null)
                            {
                                var msg = String.Format(
                                    "In DoModelUpdateProcessor.NotifyAgentOfCommit, Agent {0} is being notified to add element named {1}",
                                    element.AgentName, element.VisaName);
                                this._log.Message(msg);
                            }
                            notifyAgent.ElementAdded(element);
                            break;
                        case MergeAction.NormalRemoveElement:
                        case MergeAction.DeleteElement:
                            if (this._log != null)
                            {
                                var msg = String.Format(
                                    "In DoModelUpdateProcessor.NotifyAgentOfCommit, Agent {0} is being notified to delete element named {1}",
                                    element.AgentName, element.VisaName);
                                this._log.Message(msg);
                            }
                            notifyAgent.ElementDeleted(element);
                            break;
                        case MergeAction.UpdateElement:
                            if (this._log != null)
                            {
                                var msg = String.Format(
                                    "In DoModelUpdateProcessor.NotifyAgentOfCommit, Agent {0} is being notified to update element named {1}",
                                    element.AgentName, element.VisaName);
                                this._log.Message(msg);
                            }
                            notifyAgent.ElementUpdated(element);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    if (this._log != null)
                    {
                        var newex = String.Format("Failure of an INeedDataCommitNotification. Agent: {0}, Element name: {1}, Action: {2}.\n{3}",
                            element.AgentName, element.VisaName, action.ToString(), ex.Message);
                        this._log.Error(newex, "DoModelUpdateProcessor.NotifyAgentOfCommit");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the element is a ModelInterface flagged to claim a VISA ID in use
        /// and the conflicting interface is found in the golden model. It then requests two
        /// updates: first a copy of the loser with newly reserved IDs, then a copy of the arriving
        /// item that will free and reclaim the arriving IDs.
        /// </summary>
        private bool AutoConfigSpecialHandling(WorkItem work)
        {
            var arriving = work.Element as ModelInterface;
            if (arriving == null)
                return false;
            if (!arriving.SpecialHandlingNeedToClaimVisaIdInUse)
                return false;
            // RequestDataUpdate belongs to IRequestService, so the internal server must also
            // implement it; otherwise the conflict is not handled and the item merges normally.
            var server = this._serverInternal as IRequestService;
            if (server == null)
                return false;
            // Cleared before the loser lookup and before ownWorkItem is copied, so neither a
            // missing loser nor the resubmitted item triggers special handling again.
            arriving.SpecialHandlingNeedToClaimVisaIdInUse = false;
            var loser = _goldenModel.FindElementById(arriving.SpecialHandlingPersistentIdOfConflictLoser) as ModelInterface;
            if (loser == null)
            {
                if (this._log != null && loser == null)
                {
                    this._log.Error("SpecialHandling for renumber interface aborted, the conflict loser is null",
                        System.Reflection.MethodBase.GetCurrentMethod().Name);
                }
                return false;
            }
            var arrivingVisaInterfaceId = arriving.VisaInterfaceId;
            var arrivingSiclInterfaceId = arriving.SiclInterfaceId;
            var loserVisaInterfaceId = loser.VisaInterfaceId;
            // The loser is renumbered on a copy; the golden model's instance keeps its old IDs
            // until that copy's work item is merged.
            var conflictLoser = loser.MakeCopy() as ModelInterface;
            // The arriving interface's ID is passed as the requested value and the manager's
            // answer becomes the loser's new ID; the reservation is released straight away, so the
            // manager does not hold it while the copy waits in the queue.
            conflictLoser.VisaInterfaceId = _visaIdManager.ReserveInterfaceId(arrivingVisaInterfaceId);
            this._visaIdManager.ReleaseInterfaceId(conflictLoser.VisaInterfaceId);
            conflictLoser.SiclInterfaceId = this._siclIdManager.ReserveInterfaceId(arrivingSiclInterfaceId);
            this._siclIdManager.ReleaseInterfaceId(conflictLoser.SiclInterfaceId);
            // Submitted before the arriving item, so the loser's renumbering is requested first.
            WorkItem wi = new WorkItem(conflictLoser, WorkItemIntent.NormalItemProcessing);
            server.RequestDataUpdate(wi);
            WorkItem ownWorkItem = new WorkItem(work);
            ownWorkItem.Intent = WorkItemIntent.NormalItemProcessing;
            // With Tracker and Acknowledgment cleared on the original, MergeDelegate's later
            // RemoveElementTracking and ProcessReturnReceipt calls do nothing for it.
            work.Tracker = null;
            work.Acknowledgment = null;
            // DefaultMerge releases these IDs before merging the resubmitted item, which frees
            // them for the arriving interface to reserve.
            ownWorkItem.ManualReleaseVisaId = arrivingVisaInterfaceId;
            ownWorkItem.ManualReleaseSiclId = arrivingSiclInterfaceId;
            server.RequestDataUpdate(ownWorkItem);
            if (this._log != null)
            {
                var msg = String.Format("Emitted 2 RequestDataUpdate's to change the VisaInterfaceId's of conflicting interfaces. Changed {0} to {1} and set the new interface to {2}",
                    loserVisaInterfaceId, conflictLoser.VisaInterfaceId, arrivingVisaInterfaceId);
                this._log.Message(msg, System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return true;
        }

        /// <summary>
        /// An empty ParentId leaves Parent as it was; otherwise Parent is replaced by the golden
        /// model's lookup result.
        /// </summary>
        private void SetParentReference(WorkItem work)
        {
            if (work.Element.ParentId.Length > 0)
            {
                var parent = _goldenModel.GetParent(work.Element.ParentId);
                work.Element.Parent = parent;
            }
        }

        private void RemoveElementTracking(WorkItem work)
        {
            if (work.Tracker != null)
            {
                work.Tracker.RemoveTracking(work.Element);
            }
        }

        /// <summary>
        /// Fills the acknowledgment's return data through a callback keyed by parameter name, then
        /// publishes it. AckAddress gives the VISA name, AckManufacturer and AckModel give device
        /// or chassis details, and any other key or a missing element gives null.
        /// </summary>
        private void ProcessReturnReceipt(WorkItem work)
        {
            if (work == null)
                return;
            if (work.Acknowledgment == null)
                return;
            work.Acknowledgment.FillReturnData(parm =>
            {
                if (work.Element == null)
                    return null;
                var element = work.Element;
                string retdata = null;
                switch (parm)
                {
                    case "AckAddress":
                        retdata = element.VisaName;
                        break;
                    case "AckManufacturer":
                        if (element is ModelDevice || element is ModelChassis)
                        {
                            retdata = (element as ModelDevice).Manufacturer;
                        }
                        break;
                    case "AckModel":
                        if (element is ModelDevice || element is ModelChassis)
                        {
                            retdata = (element as ModelDevice).ModelNumber;
                        }
                        break;
                }
                return retdata;
            });
		    // Reached for failed acknowledgments too, so error-intent items still publish a
		    // receipt.
		    _serverInternal.PublishAcknowledgment(work.Acknowledgment);
        }

        /// <summary>
        /// Decision table for the default merge. Deleted elements become DeleteElement, and failed
        /// non-static elements become NormalRemoveElement, with no lookup. A persistent-ID match in
        /// the same state gives NoAction on a Pig copy. Otherwise a four-bit state built from the
        /// constants below picks the action.
        /// </summary>
        private Tuple<WorkItem, MergeAction> DetermineMergeActions(WorkItem item, AceModelRestricted model)
        {
            Tuple<WorkItem, MergeAction> rc = null;
            if (item == null || item.Element == null)
                return rc;
            // first, quickly deal with deleted or failed elements that are not statically defined. There is no need 
            // to even find a matching element to know what to do to them: just remove them.
            if (item.Element.Deleted)
            {
                rc = new Tuple<WorkItem, MergeAction>(item, MergeAction.DeleteElement);
                return rc;
            }
            if (item.Element.Failed == true && !item.Element.StaticallyDefined)
            {
                rc = new Tuple<WorkItem, MergeAction>(item, MergeAction.NormalRemoveElement);
                return rc;
            }

            // now find a match (based on persistent ID)
            var pidMatch = model.FindElementById(item.Element.PersistentId);

            // or find a match (based on VISA address)
            var addrMatch = model.FindEquivalentElement(item.Element);

            // same state (same persistent ID, same VISA name, same idn, !failed, !deleted, etc
            if (pidMatch != null && item.Element.IsSameState(pidMatch))
            {
                rc = new Tuple<WorkItem, MergeAction>(
                    new WorkItem(item) { Intent = WorkItemIntent.Pig },
                    MergeAction.NoAction);
                return rc;
            }
            // Example: a live, non-static element with a persistent-ID match in a different state
            // and an equivalent VISA address gives 0x02 | 0x01 = 0x03 and UpdateElement; with
            // neither match it gives 0x00 and AddElement.
            var model_state = 0x0;
            if (item.Element.Failed || item.Element.Deleted)
                model_state += FailedBit;
            if (item.Element.StaticallyDefined)
                model_state += StaticallyDefinedBit;
            if (pidMatch != null)
                model_state += SameRecordBit;
            if (addrMatch != null)
                model_state += EquivalentRecordBit;
            switch (model_state)
            {
                // Any match, by persistent ID or by equivalence, on a live or statically defined
                // element means an update; a failed static element is updated rather than removed.
                case 0x0 | 0x0 | 0x0 | EquivalentRecordBit:
                case 0x0 | 0x0 | SameRecordBit | 0x0:
                case 0x0 | 0x0 | SameRecordBit | EquivalentRecordBit:
                case 0x0 | StaticallyDefinedBit | 0x0 | EquivalentRecordBit:
                case 0x0 | StaticallyDefinedBit | SameRecordBit | 0x0:
                case 0x0 | StaticallyDefinedBit | SameRecordBit | EquivalentRecordBit:
                case FailedBit | StaticallyDefinedBit | 0x0 | EquivalentRecordBit:
                case FailedBit | StaticallyDefinedBit | SameRecordBit | 0x0:
                case FailedBit | StaticallyDefinedBit | SameRecordBit | EquivalentRecordBit:
                    var act = MergeAction.UpdateElement;
                    if (item.Element.IsSameState(pidMatch))
                        act = MergeAction.NoAction;
                    rc = new Tuple<WorkItem, MergeAction>(item, act);
                    break;
                // No match at all means a new element, including statically defined ones even when
                // failed.
                case 0x0 | 0x0 | 0x0 | 0x0:
                case 0x0 | StaticallyDefinedBit | 0x0 | 0x0:
                case FailedBit | StaticallyDefinedBit | 0x0 | 0x0:
                    rc = new Tuple<WorkItem, MergeAction>(item, MergeAction.AddElement);
                    break;
                case FailedBit | 0x0 | 0x0 | EquivalentRecordBit:
                case FailedBit | 0x0 | SameRecordBit | 0x0:
                case FailedBit | 0x0 | SameRecordBit | EquivalentRecordBit:
                    rc = new Tuple<WorkItem, MergeAction>(item, MergeAction.NormalRemoveElement);
                    break;
                // Remaining combinations become NoAction on a Pig copy, which MergeDelegate
                // neither notifies nor publishes.
                default:
                    rc = new Tuple<WorkItem, MergeAction>(
                        new WorkItem(item) { Intent = WorkItemIntent.Pig },
                        MergeAction.NoAction);
                    break;
            }

            return rc;
        }
        /// <summary>
        /// Returns the LU, VISA and SICL IDs of a removed interface to their managers so they can
        /// be reserved again; other element types hold none.
        /// </summary>
        private void DeleteInterfaceInformation(ModelElement deletedElement)
        {
            var ifElement = deletedElement as ModelInterface;
            if (ifElement != null)
            {
                if (this._log != null)
                {
                    _log.Message(String.Format("{0}: deleting {1} {2} {3}", "DoModelUpdateProcessor", ifElement.LogicalUnit, ifElement.VisaInterfaceId, ifElement.SiclInterfaceId));
                }
                if (_luManager != null)
                {
                    _luManager.ReleaseLu(ifElement.LogicalUnit);
                }
                if (_visaIdManager != null)
                {
                    _visaIdManager.ReleaseInterfaceId(ifElement.VisaInterfaceId);
                }
                if (_siclIdManager != null)
                {
                    _siclIdManager.ReleaseInterfaceId(ifElement.SiclInterfaceId);
                }
            }
        }

        /// <summary>
        /// Reserves an LU and IDs only for an interface with no equivalent in the golden model;
        /// when an equivalent exists, the element keeps its IDs as they arrived. The managers may
        /// grant values other than those requested, and the element adopts what was granted.
        /// </summary>
        private void AddInterfaceInformation(WorkItem item)
        {
            if (item == null || item.Element == null)
                return;
            var ifElement = item.Element as ModelInterface;
            if (ifElement != null)
            {
                ModelElement model_ifElement = _goldenModel.FindEquivalentElement(ifElement);
                if (model_ifElement == null)
                {
                    // Example: an interface asking for LU "7" that the manager grants as 8 gets
                    // LogicalUnit "8" and a log line; the comparison is made on the string form.
                    int LU = _luManager.ReserveLu(ifElement.LogicalUnit);
                    var visaInterfaceId = _visaIdManager.ReserveInterfaceId(ifElement.VisaInterfaceId);
                    var siclInterfaceId = _siclIdManager.ReserveInterfaceId(ifElement.SiclInterfaceId);

                    if (LU.ToString() != ifElement.LogicalUnit)
                    {
                        if (this._log != null)
                        {
                            _log.Message(String.Format("{0}: {1} requested lu {2} but was assigned lu {3}", "AddInterfaceInformation", ifElement.VisaInterfaceId, ifElement.LogicalUnit, LU));
                        }
                        ifElement.LogicalUnit = LU.ToString();
                    }
                    // A null or empty ID from a manager leaves the element's requested ID in
                    // place.
                    if (!string.IsNullOrEmpty(siclInterfaceId) &&
                        siclInterfaceId != ifElement.SiclInterfaceId)
                    {
                        if (this._log != null)
                        {
                            _log.Message(String.Format("{0}: {1} requested siclInterfaceId {2} but was assigned {3}", "AddInterfaceInformation", ifElement.VisaInterfaceId, ifElement.SiclInterfaceId, siclInterfaceId));
                        }
                        ifElement.SiclInterfaceId = siclInterfaceId;
                    }
                    if (!string.IsNullOrEmpty(visaInterfaceId) &&
                        visaInterfaceId != ifElement.VisaInterfaceId)
                    {
                        if (this._log != null)
                        {
                            _log.Message(String.Format("{0}: {1} requested visaInterfaceId {2} but was assigned {3}", "AddInterfaceInformation", ifElement.VisaInterfaceId, ifElement.VisaInterfaceId, visaInterfaceId));
                        } 
                        ifElement.VisaInterfaceId = visaInterfaceId;
                    }
                    if (this._log != null)
                    {
                        _log.Message(String.Format("{0}: Address info for new {1}, VISA ID: {2}, SICL ID: {3}, LU: {4}",
                            "AddInterfaceInformation", ifElement.VisaInterfaceType.ToString(), ifElement.VisaInterfaceId, ifElement.SiclInterfaceId, ifElement.LogicalUnit));
                    }
                }
            }
        }

        /// <summary>
        /// For an interface already in the golden model, moves each reservation whose value
        /// changed. The old value is released first, then the incoming one is requested, and the
        /// element takes whatever the manager grants. Unchanged values, and managers that failed to
        /// resolve, are left alone.
        /// </summary>
        private void UpdateInterfaceInformation(WorkItem work, AceModel model)
        {
            var ifElement = work.Element as ModelInterface;
            if (ifElement == null)
                return;
            var match = model.FindEquivalentElement(ifElement) as ModelInterface;
            if (match == null)
                return;
            if (this._luManager != null && match.LogicalUnit != ifElement.LogicalUnit)
            {
                _luManager.ReleaseLu(match.LogicalUnit);
                int LU = _luManager.ReserveLu(ifElement.LogicalUnit);
                ifElement.LogicalUnit = LU.ToString();
                if (this._log != null)
                {
                    _log.Message(String.Format("{0}: updating {1} lu {2} -> {3}", "UpdateInterfaceInformation", match, match.LogicalUnit, ifElement.LogicalUnit));
                }
            }
            if (this._visaIdManager != null && match.VisaInterfaceId != ifElement.VisaInterfaceId)
            {
                this._visaIdManager.ReleaseInterfaceId(match.VisaInterfaceId);
                ifElement.VisaInterfaceId = this._visaIdManager.ReserveInterfaceId(ifElement.VisaInterfaceId);
                if (this._log != null)
                {
                    _log.Message(String.Format("{0}: updating {1} VisaInterfaceId {2} -> {3}", "UpdateInterfaceInformation", match, match.VisaInterfaceId, ifElement.VisaInterfaceId));
                }
            }
            if (this._siclIdManager != null && match.SiclInterfaceId != ifElement.SiclInterfaceId)
            {
                this._siclIdManager.ReleaseInterfaceId(match.SiclInterfaceId);
                ifElement.SiclInterfaceId = this._siclIdManager.ReserveInterfaceId(ifElement.SiclInterfaceId);
                if (this._log != null)
                {
                    _log.Message(String.Format("{0}: updating {1} SiclInterfaceId {2} -> {3}", "UpdateInterfaceInformation", match, match.SiclInterfaceId, ifElement.SiclInterfaceId));
                }
            }

        }
		
		#endregion

        //    bit 0 set when equivalent record found
        //           bit 1 set when same record found by persistent id
        //           bit 2 set when statically defined
        //           bit 3 set when failed or deleted
        private const int FailedBit = 0x08;
        /// <summary>
        /// Case labels in DetermineMergeActions OR the flags as failed | static | same record |
        /// equivalent, so 0x0E means a failed static element matched by persistent ID only, which
        /// gives UpdateElement.
        /// </summary>
        private const int StaticallyDefinedBit = 0x04;
        private const int SameRecordBit = 0x02;
        private const int EquivalentRecordBit = 0x01;

		#region Private member data

		private ActionBlock<WorkItem> _block;
		private AceModel _goldenModel;
		private IRequestService _server;
		private IInternalServerServices _serverInternal;
        private IAceLog _log;
        #endregion

        #region Private  member data
        /// <summary>
        /// These three stay null when container resolution fails in the constructor.
        /// </summary>
        LUManager _luManager;
        InterfaceIdManager _visaIdManager;
        InterfaceIdManager _siclIdManager;
        private readonly DeviceChangeListenerManager _deviceListenerManager; 
        #endregion
	}

    /// <summary>
    /// This class implements the IVerifyProcessor interface. The VerifyProcessor is used to completely
    /// build a proposed new ModelElement. Optionally the new element becomes part of the discovered model.
    /// This is the opportunity to fill-in missing details from a Read operation.
    /// </summary>
    public class DoVerifyProcessor : IVerifyProcessor
    {
        /// <summary>
        /// Resolved from the container in the constructor and used only to report errors trapped
        /// during verification.
        /// </summary>
        IAceLog _log;

        private TransformBlock<WorkItem, WorkItem> _block;
        /// <summary>
        /// This constructor creates a TransformBlock to be able to process VerifyStructure operations.
        /// </summary>
        /// <param name="ct">CancellationToken to use in performing the operations</param>
        /// <param name="scheduler">TaskScheduler to host concurrency</param>
        /// <param name="container">Unity container to use in performing the operations</param>
        /// <param name="workingModel">Reference to the working copy of the model (read only)</param>
		public DoVerifyProcessor(CancellationToken ct, TaskScheduler scheduler, IUnityContainer container,
            AceModelRestricted workingModel)
		{
            _log = container.Resolve<IAceLog>();
            // Up to 20 items are verified at once, so agents' DoVerify and container resolution
            // run in parallel; TransformBlock keeps output in input order by default.
            this._block = new TransformBlock<WorkItem, WorkItem>(w =>
            {
                try
                {
                    // A null result is still emitted as the block's output;
                    // DoModelUpdateProcessor's block returns at once for a null item.
                    if (w == null || w.Element == null)
                        return null;
                    // Deleted elements skip verification and pass through unchanged, so a deletion
                    // reaches the merge step even without a working agent.
                    if (w.Element.Deleted)
                        return w;
                    var agentName = w.Element.AgentName;
                    // The item's own agent is preferred; otherwise the container supplies one
                    // registered under the element's agent name, and a resolution failure ends in
                    // the catch below, which yields null.
                    var verifyAgent = w.Agent as IVerifyStrategy;
                    if (verifyAgent == null)
                    {
                        verifyAgent = container.Resolve<IVerifyStrategy>(agentName);
                    }
                    if (verifyAgent == null)
                        return null;
                    // The agent builds the completed element against the read-only working model;
                    // a null result drops the item.
                    var verifyElement = verifyAgent.DoVerify(w.Element, workingModel);
                    if (verifyElement == null)
                        return null;
                    // The new item keeps the intent, tracker and acknowledgment. Its Agent is the
                    // verify agent, or null when that agent is not an IBasicAgent, and
                    // GetMergeAgent checks this agent for IMergeStrategy if the item is merged.
                    var rc = new WorkItem(verifyElement, w.Intent, verifyAgent as IBasicAgent, w.Tracker) { Acknowledgment = w.Acknowledgment };
                    return rc;
                }
                catch (Exception ex)
                {
                    // Tracking is removed on failure so the element is not left tracked; the
                    // acknowledgment is left untouched.
                    if (w.Tracker != null)
                    {
                        w.Tracker.RemoveTracking(w.Element);
                    }
                    if (this._log != null)
                    {
                        string errmsg = String.Empty;

                        if (w.Element == null || string.IsNullOrEmpty(w.Element.VisaName))
                        {
                            errmsg = String.Format("Error trapped during verify of unnamed element. Error:\n{0}",
                                                               ex.Message);
                        }
                        else
                        {
                            errmsg = String.Format("Error trapped during verify of element {0}. Error:\n{1}",
                                                              w.Element.VisaName, ex.Message);
                        }

                        _log.Error(errmsg, "DoVerifyProcessor");
                    }
                    return null;
                }
            }, new ExecutionDataflowBlockOptions
            {
                CancellationToken = ct,
                TaskScheduler = scheduler,
                MaxDegreeOfParallelism = 20,
            });
		}

        /// <summary>
        /// This proeprty returns an actionBlock in the network which decides what to do with the device being
        /// processed.
        /// </summary>
        public TransformBlock<WorkItem, WorkItem> ProcessingBlock { get { return _block; } }
    }
}
