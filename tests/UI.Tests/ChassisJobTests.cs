using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ACE2_UI.Model;
using ACE2_UI.Modules.ChassisInformationModule;
using ACE2_UI.Modules.ChassisModule;
using TriggerBus = Agilent.ACE2.Shared.BusinessLogic.TriggerBus;
using Agilent.ACE2.Shared.RemoteAPI;
using Agilent.Tlo.Kf.Comm;
using Xunit;

namespace UI.Tests
{
    /// <summary>
    /// The chassis jobs (two chassis described in the PXI discovery file, chassis 2 inside chassis 1): the tree and
    /// details from the model, renumbering and deletion, and the trigger manager's data (the trigger-manager library
    /// of a Windows host is absent, so the server answers with its error).
    /// </summary>
    [Collection("UiServer")]
    public class ChassisJobTests
    {
        private readonly UiServer _ui;

        public ChassisJobTests(UiServer ui)
        {
            _ui = ui;
        }

        /// <summary>One test, so the renumbering and deletion of chassis 2 can never run before the tree is read.</summary>
        [Fact]
        public void ChassisTreeAndDetailsComeFromTheModelThenChassisIsRenumberedAndDeleted()
        {
            Assert.True(UiServer.WaitFor(() => _ui.Model.GetChassis(2) != null));

            var tree = new HierarchicalChassisTree(new ReadOnlyCollection<Chassis>(_ui.Model.GetAllChassis()));

            HierarchicalChassis root = Assert.Single(tree.ChassisTree);
            Assert.Equal(1, root.ChassisNumber);
            Assert.Equal(2, Assert.Single(root.Children).ChassisNumber);
            Chassis chassis = _ui.Model.GetChassis(1);
            Assert.Equal("C18", chassis.Model);
            Assert.Equal(3, chassis.Slots);
            Assert.True(chassis.Deletable);

            Assert.True(_ui.Model.Server_RenumberChassis(2, 6));
            Assert.False(_ui.Model.Server_RenumberChassis(6, 1));
            Assert.Contains("6", XElement.Load(_ui.ChassisNumbersFile).Elements().Select(c => c.Attribute("Chassis_Num").Value));

            Assert.True(_ui.Model.Server_DeleteChassis(6));
            Assert.Equal(new[] { "C18" }, XElement.Load(_ui.ChassisModulesFile).Elements().Select(c => c.Attribute("Model").Value));
        }

        [Fact]
        public void TriggerInformationIsReadAndSentBackWithTheServersError()
        {
            var read = new TaskCompletionSource<ArgMap>();
            _ui.Model.API.GetTriggerInformationAsync(1, m => read.SetResult(m), e => read.SetException(new Exception(e)));
            ArgMap information = read.Task.Result;

            ChassisInfo info = _ui.Model.API.DecodeChassisInfomation(1, information);
            Assert.Equal(1, info.ChassisNumber);
            Assert.False(string.IsNullOrEmpty(information.GetString("TriggerMgrAPIErrorString", null)));

            var updated = new TaskCompletionSource<ArgMap>();
            _ui.Model.API.UpdateChassisInformation(info, m => updated.SetResult(m), e => updated.SetException(new Exception(e)));
            Assert.False(string.IsNullOrEmpty(updated.Task.Result.GetString("TriggerMgrAPIErrorString", null)));
        }
    }
}
