using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.ACE_Service
{
    /// <summary>
    /// First stage of the pipeline: asks an interface agent for the interfaces it finds that the model does not hold
    /// yet, and hands each on as work for the model update (intent AutoConfigurePost: added without publishing, then
    /// discovered by the server). A tracker, when given, holds the agent's Marker until its interfaces are tracked.
    /// </summary>
    public class AutoConfigProcessor : IAutoConfigProcessor
    {
        private readonly TransformManyBlock<IInterfaceAgent, WorkItem> _block;

        public AutoConfigProcessor(CancellationToken ct, TaskScheduler scheduler, AceModelRestricted model, RequestTracker tracker, IAceLog log)
        {
            _block = new TransformManyBlock<IInterfaceAgent, WorkItem>(agent =>
            {
                var result = new List<WorkItem>();
                try
                {
                    ModelInterface[] found = agent.AutoConfig(model);
                    if (found != null)
                    {
                        foreach (ModelInterface intf in found)
                        {
                            var work = new WorkItem(intf, WorkItemIntent.AutoConfigurePost, agent as IBasicAgent, tracker);
                            if (tracker != null)
                            {
                                tracker.AddTracking(intf);
                            }
                            result.Add(work);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (log != null)
                    {
                        log.Error(string.Format("AutoConfig of agent {0} failed:\n{1}", agent.AgentName, e), "AutoConfigProcessor");
                    }
                }
                finally
                {
                    if (tracker != null)
                    {
                        tracker.RemoveTracking(Marker(agent));
                    }
                }
                return result;
            },
            new ExecutionDataflowBlockOptions { CancellationToken = ct, TaskScheduler = scheduler });
        }

        /// <summary>Stands for the agent's pending auto-configuration in the tracker until its interfaces are tracked.</summary>
        public static ModelElement Marker(IInterfaceAgent agent)
        {
            return new ModelElement { PersistentId = "AutoConfig " + agent.AgentName };
        }

        public TransformManyBlock<IInterfaceAgent, WorkItem> ProcessingBlock
        {
            get { return _block; }
        }
    }
}
