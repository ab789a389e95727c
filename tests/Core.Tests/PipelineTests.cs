/*
 * Tests two dataflow stages of the model pipeline: the verify stage, which takes its
 * IVerifyStrategy from a Unity container, and the model-update stage, which runs against a fake
 * server. The fake Server posts data-update requests back into the update stage's own block, so
 * one work item can pass through the stage more than once. It also counts model updates and
 * records acknowledgments, and the test reads those counters to follow the stage. WaitFor polls
 * them because the test only sees the update stage through those counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Agilent.ACE2.Shared;
using Agilent.ACE2.Shared.ACE_Service.PrivateServices;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Connectivity.CommonOsAbstractions;
using Microsoft.Practices.Unity;
using Xunit;

namespace Core.Tests
{
    public class PipelineTests
    {
        /// <summary>The server's side of the model-update stage: data updates go back into the stage, acknowledgments are recorded.</summary>
        private sealed class Server : IRequestService, IInternalServerServices
        {
            /// <summary>
            /// RequestContainer hands out this container, and the test registers the server itself
            /// in it as IRequestService, so whatever the stage resolves from it leads back here.
            /// </summary>
            public readonly UnityContainer Container = new UnityContainer();
            public readonly List<AcknowledgmentRequest> Acks = new List<AcknowledgmentRequest>();
            /// <summary>
            /// Must be set before any item is posted, because RequestDataUpdate posts to it and
            /// throws on a null Processor the first time an item is re-queued.
            /// </summary>
            public DoModelUpdateProcessor Processor;
            public int Updates;

            /// <summary>
            /// Posting the item back into the same block is what lets the renumbered interface in
            /// the second test come round again.
            /// </summary>
            public void RequestDataUpdate(WorkItem item) { Processor.ProcessingBlock.Post(item); }
            public IUnityContainer RequestContainer() { return Container; }
            /// <summary>
            /// The lock is needed because the stage's tasks can publish from pool threads while the
            /// test thread is waiting on Acks.Count.
            /// </summary>
            public void PublishAcknowledgment(AcknowledgmentRequest ack) { lock (Acks) Acks.Add(ack); }
            /// <summary>
            /// Interlocked keeps the count right if updates come from several threads. Every update
            /// reports success.
            /// </summary>
            public bool UpdateElementInModel(ModelElement element) { Interlocked.Increment(ref Updates); return true; }

            /// <summary>
            /// The members below do nothing or return empty values; the assertions depend only on
            /// the four members above.
            /// </summary>
            public void RequestAutoConfig(IInterfaceAgent agent) { }
            public void RequestDiscovery(ModelElement element) { }
            public void RequestDiscovery(WorkItem work) { }
            public void RequestVerify(ModelElement element) { }
            public void RequestNonTraditionalDiscovery() { }
            public AceModelRestricted RequestModel() { return null; }
            public void RequestPublishServerMessage(MessageRecord record) { }
            public string GetVisaAddressByAliasName(string alias) { return null; }
            public bool UpdateVisaAlias(ModelDevice beforeUpdate, ModelDevice afterUpdate) { return false; }
            public VisaAliases GetVisaAliases() { return new VisaAliases(); }
            public void AddNewElementToModel(ModelElement element) { }
            public AceModel DeleteElementFromModel(ModelElement element) { return new AceModel(); }
            public ModelVisaAlias[] DeleteVisaAliases(ModelElement element) { return new ModelVisaAlias[0]; }
            public void AddVisaAliasToDataStore(ModelVisaAlias alias) { }
            public void DeleteVisaAliasFromDataStore(ModelVisaAlias alias) { }
            public void UpdateVisaAliasInDataStore(ModelVisaAlias alias) { }
            public void AddNewElementToDataStore(ModelElement element) { }
            public void DeleteElementFromDataStore(ModelElement element) { }
            public void DeleteElementFromDataStore(AceModel model) { }
            public void UpdateElementInDataStore(ModelElement element) { }
            public void PublishUpdateToPublicApi(ModelElement element, MergeAction change) { }
            public void PublishUpdateToAceApi(ModelElement element, MergeAction change) { }
        }

        private sealed class Verifier : IVerifyStrategy
        {
            /// <summary>
            /// Returns a marked copy and leaves the posted element untouched, so the test checks
            /// the stage's output rather than an input that was changed in place.
            /// </summary>
            public ModelElement DoVerify(ModelElement element, AceModelRestricted model)
            {
                var verified = element.MakeCopy();
                verified.Verified = true;
                return verified;
            }
        }

        /// <summary>
        /// Checks the condition every 10 ms for up to 10000 ms. On timeout it returns without
        /// failing, and the assertions that follow report the problem.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void VerifiedItemKeepsItsAcknowledgment()
        {
            var container = new UnityContainer();
            container.RegisterInstance<IAceLog>(new TestLog());
            var intf = new ModelInterfaceGpibPci { VisaInterfaceId = "GPIB0" };
            // The strategy is keyed by the interface's AgentName, the name under which the test
            // expects the stage to look up a strategy for this element.
            container.RegisterInstance<IVerifyStrategy>(intf.AgentName, new Verifier());
            var verify = new DoVerifyProcessor(CancellationToken.None, TaskScheduler.Default, container, new AceModel());
            var ack = new AcknowledgmentRequest("ack-1", "done", "failed");

            verify.ProcessingBlock.Post(new WorkItem(intf) { Acknowledgment = ack });
            // Receive blocks for up to 10 s for the stage's output and throws a TimeoutException
            // if nothing arrives.
            WorkItem result = verify.ProcessingBlock.Receive(TimeSpan.FromSeconds(10));

            Assert.True(result.Element.Verified);
            // Assert.Same requires the very acknowledgment object to travel with the verified
            // copy; an equal copy would not pass.
            Assert.Same(ack, result.Acknowledgment);
        }

        // An arriving interface that claims a VISA id in use renumbers the old holder and comes round again;
        // its acknowledgment is answered once, after it is merged.
        [Fact]
        public void ClaimedInterfaceIdIsAcknowledgedOnce()
        {
            var golden = new AceModel();
            // The holder already owns GPIB1. Distinct PNPsn values (1 and 2) keep the two
            // interfaces apart, and the arriving one names the holder's PersistentId as the loser
            // of the conflict.
            var holder = new ModelInterfaceGpibPci { VisaInterfaceId = "GPIB1", PNPsn = 1 };
            golden.AddElement(holder);
            var arriving = new ModelInterfaceGpibPci
            {
                VisaInterfaceId = "GPIB1", PNPsn = 2,
                SpecialHandlingNeedToClaimVisaIdInUse = true, SpecialHandlingPersistentIdOfConflictLoser = holder.PersistentId
            };
            var ack = new AcknowledgmentRequest("ack-2", "done", "failed");
            // Requests AckAddress as a return parameter. After the merge it must hold GPIB1, the
            // VISA id the arriving interface ends up with.
            ack.ParmRequests.Add("AckAddress");

            var server = new Server();
            server.Container.RegisterInstance<IRequestService>(server);
            var log = new TestLog();
            // The same golden model is passed as both model arguments. Processor is assigned
            // before the first post because the stage may call RequestDataUpdate at once.
            server.Processor = new DoModelUpdateProcessor(CancellationToken.None, TaskScheduler.Default, golden, golden, server, log);
            server.Processor.ProcessingBlock.Post(new WorkItem(arriving) { Acknowledgment = ack });

            WaitFor(() => server.Updates == 1 && server.Acks.Count == 1);
            // The extra 200 ms gives a late second acknowledgment or a logged error time to
            // appear, so the test proves "exactly once" and not merely "at least once".
            Thread.Sleep(200);

            Assert.Empty(log.Errors);
            // Comparing with a one-element array requires exactly one acknowledgment, and it must
            // be the one that was posted.
            Assert.Equal(new[] { ack }, server.Acks);
            Assert.Equal("GPIB1", ack.ParmReturns["AckAddress"]);
            Assert.Equal("done", ack.Response);
        }
    }
}
