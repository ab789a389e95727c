/*
 * Runs a discovery strategy on each work item's element and turns the item into zero or more child
 * work items, one per discovered element, as a dataflow block that can be linked into a pipeline.
 * The strategy is looked up in a fixed order: a fast strategy on the item's Agent, then one
 * registered in the container under the element's AgentName, then the same two lookups for a slow
 * strategy. Every strategy call receives the same AceModelRestricted resolved once at
 * construction. Children copy the parent item with Agent cleared and are added to the tracker. The
 * parent's element is removed from the tracker when the item finishes, whatever the outcome.
 */
namespace Agilent.ACE2.Shared.BusinessLogic
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Threading.Tasks.Dataflow;

    using Agilent.ACE2.Branding;
    using Agilent.ACE2.CommonUtilities;
    using Agilent.ACE2.Shared.Discovery;
    using Agilent.ACE2.Shared.Interface_Definitions;
    using Connectivity.CommonOsAbstractions;

    using Microsoft.Practices.Unity;

    public class DoDiscoveryProcessor : IRefreshProcessor
    {
        /// <summary>
        /// Built once in the constructor; the delegate closes over the token, the container and the
        /// shared model.
        /// </summary>
        private TransformManyBlock<WorkItem, WorkItem> _block;
        private IAceLog _log;

        public DoDiscoveryProcessor(CancellationToken ct, TaskScheduler scheduler, IUnityContainer container)
        {
            // Resolved once and passed to every strategy call, so up to 15 concurrent discoveries
            // share this one instance.
            var model = container.Resolve<AceModelRestricted>();

            _log = container.Resolve<IAceLog>();

            this._block = new TransformManyBlock<WorkItem, WorkItem>(
                wd =>
                    {
                        try
                        {
                            var result = new List<WorkItem>();

                            List<ModelElement> discovered = null;

                            // Try to use the strategy from wd.Agent. Its the one we expect.
                            IDiscoveryStrategy ds = null;
                            if (wd.Agent != null)
                            {
                                // The "as" cast yields null when the Agent does not implement the
                                // fast interface, which lets the container lookup below take over.
                                ds = wd.Agent as IDiscoveryStrategy;
                            }

                            // Otherwise see if the work item element can give us a strategy.
                            if (ds == null && wd.Element != null)
                            {
                                var agentName = wd.Element.AgentName;
                                // Checking registration first avoids the exception Unity throws
                                // when resolving a name that has no registration.
                                if (container.IsRegistered<IDiscoveryStrategy>(agentName))
                                {
                                    ds = container.Resolve<IDiscoveryStrategy>(agentName);
                                }
                            }

                            // A fast strategy always wins; the slow lookups run only when no fast
                            // strategy was found by either route.
                            if (ds != null)
                            {
                                discovered = ds.DoDiscovery(wd.Element, model);
                            }
                            else
                            {
                                IDiscoveryStrategySlow dss = null;

                                // Try to use the slow strategy from wd.Agent.
                                if (wd.Agent != null)
                                {
                                    dss = wd.Agent as IDiscoveryStrategySlow;
                                }

                                if (dss == null && wd.Element != null)
                                {
                                    var agentName = wd.Element.AgentName;
                                    if (container.IsRegistered<IDiscoveryStrategySlow>(agentName))
                                    {
                                        dss = container.Resolve<IDiscoveryStrategySlow>(agentName);
                                    }
                                }

                                if (dss != null)
                                {
                                    discovered = dss.DoDiscoverySlow(wd.Element, model);
                                }
                            }

                            // With no strategy of either kind, discovered stays null, and the item
                            // yields an empty list while still being untracked in finally.
                            if (discovered != null)
                            {
                                foreach (var item in discovered)
                                {
                                    // After cancellation the loop keeps running but builds no more
                                    // items; children already built are still returned.
                                    if (!ct.IsCancellationRequested)
                                    {
                                        var newItem = new WorkItem(wd);
                                        newItem.Element = item;
                                        // Clearing Agent makes each child pick its strategy from
                                        // its own element's AgentName rather than inheriting the
                                        // parent's agent.
                                        newItem.Agent = null;
                                        if (newItem.Tracker != null)
                                        {
                                            // Children are added to the tracker inside try, before
                                            // finally removes the parent, so they are counted
                                            // before the parent is released.
                                            newItem.Tracker.AddTracking(item);
                                        }

                                        result.Add(newItem);
                                    }
                                }
                            }

                            return result;
                        }
                        catch (Exception e)
                        {
                            // Element may be null, so the null-conditional keeps the message from
                            // throwing inside the handler.
                            string message = $"Error trapped during Discovery of element {wd.Element?.VisaName}. Error:\n{e.ToString()}";

                            if (_log != null)
                            {
                                _log.Error(message, "DoDiscoveryProcessor");
                            }

                            // The exception is logged and swallowed, so one failing element does
                            // not fault the block or stop other items.
                            return null;
                        }
                        finally
                        {
                            // Runs on success, on error and when no strategy exists.
                            if (wd.Tracker != null)
                            {
                                wd.Tracker.RemoveTracking(wd.Element);
                            }
                        }
                    },
                new ExecutionDataflowBlockOptions
                {
                    CancellationToken = ct,
                    TaskScheduler = scheduler,
                    MaxDegreeOfParallelism = 15
                });
        }

        public TransformManyBlock<WorkItem, WorkItem> ProcessingBlock
        {
            get
            {
                return this._block;
            }
        }
    }
}
