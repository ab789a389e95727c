using System.Linq;
using Agilent.ACE2.Shared;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.RemoteAPI;
using Agilent.ACE2.SharedNames;
using Agilent.Tlo.Kf.Comm;
using Xunit;

namespace Core.Tests
{
    public class ApiRepresentationTests
    {
        private static ModelDeviceGpib Device(ModelInterface parent, int address)
        {
            return new ModelDeviceGpib(parent.AgentName) { Parent = parent, ParentId = parent.PersistentId, PrimaryAddress = address };
        }

        // What a device's state is published as, and the reason that goes with it.
        [Fact]
        public void DeviceStatesArePublishedWithTheirReasons()
        {
            var intf = new ModelInterfaceGpibPci { VisaInterfaceId = "GPIB0" };
            var failed = Device(intf, 9);
            failed.Failed = true;
            failed.FailedReason = "No answer";
            var deleted = Device(intf, 10);
            deleted.Deleted = true;

            ArgMap failedRep = ApiDataRepresentation.MakeSingleAceInstrumentRepresentation(failed, MergeAction.UpdateElement, null);
            ArgMap deletedRep = ApiDataRepresentation.MakeSingleAceInstrumentRepresentation(deleted, MergeAction.UpdateElement, null);

            Assert.Equal(Ace2ApiConstants.DisplayState_Failed, failedRep.GetString("DisplayState"));
            Assert.Equal("No answer", failedRep.GetString("FailedReason"));
            Assert.Equal(Ace2ApiConstants.DisplayState_Deleted, deletedRep.GetString("DisplayState"));
        }

        [Fact]
        public void SnapshotListsSoftwareDefinedInstrumentsAndAliases()
        {
            var model = new AceModel();
            var sdi = new ModelDeviceSdi();
            model.AddElement(sdi);
            ArgMap snapshot = ApiDataRepresentation.GetCurrentAceSnapshot(model, new ModelVisaAlias[0]);
            Assert.Single(snapshot.GetArgList("DeviceChanges"));

            // Aliases name their instrument by its VISA address.
            var intf = new ModelInterfaceGpibPci { VisaInterfaceId = "GPIB0" };
            var device = Device(intf, 9);
            model.AddElement(intf);
            model.AddElement(device);
            var alias = new ModelVisaAlias { Name = "myDmm", VisaTarget = "GPIB0::9::INSTR" };
            snapshot = ApiDataRepresentation.GetCurrentAceSnapshot(model, new[] { alias });
            var rep = snapshot.GetArgList("DeviceChanges").Cast<ArgMap>().Single(d => d.GetString("VisaAddress") == "GPIB0::9::INSTR");
            Assert.Equal(new object[] { "myDmm" }, rep.GetArgList("VisaAliases").Cast<object>());
        }
    }
}
