/*
 * Drives the service and model layers that the UI uses against a running server shared through the
 * UiServer fixture. Most tests call Api or Model methods and then poll with UiServer.WaitFor until
 * the model, the events or a view model reflects the server's answer, because updates arrive
 * asynchronously. All tests share one server and model, so each uses its own remote name (inst10
 * to inst14) and its own alias names. Await turns the callback-style async calls into a blocking
 * result with a timeout. The navigation bar and status bar view models are built from the
 * fixture's container and events, and the navigation journal test runs without the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ACE2_UI.Infrastructure;
using ACE2_UI.Model;
using ACE2_UI.Modules.ChassisModule;
using ACE2_UI.Modules.ManualConfigNavBarModule;
using ACE2_UI.Modules.StatusBarModule;
using ACE2_UI.Services;
using Agilent.ACE2.SharedNames;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Prism.Events;
using Xunit;

namespace UI.Tests
{
    /// <summary>
    /// Part 002's jobs through its service and model against the real server. The view models derive from a WPF
    /// base (a dispatcher timer) and cannot be built under Mono, so each job is followed from the service/model
    /// calls its view model makes.
    /// </summary>
    [Collection("UiServer")]
    public class UiJobTests
    {
        private readonly UiServer _ui;

        public UiJobTests(UiServer ui)
        {
            _ui = ui;
        }

        /// <summary>Adds a LAN instrument the way the LAN add form does (add parameters, host, remote name, save).</summary>
        private string AddLanInstrument(string remoteName)
        {
            var parameters = (ArgMap)_ui.Api.GetManualAddParameters("IoAgentTcpip", "LAN instrument");
            parameters["TcpipHostName"] = "127.0.0.1";
            parameters["TcpipRemoteName"] = remoteName;
            string visa = "TCPIP0::127.0.0.1::" + remoteName + "::INSTR";
            parameters["VisaAddress"] = visa;
            // An ArgMap result means that the device was accepted.
            Assert.IsType<ArgMap>(_ui.Api.AddOrUpdateManualDevice("IoAgentTcpip", "LAN instrument", parameters));
            // The model learns of the device only through server updates, so the helper waits
            // before returning the address.
            Assert.True(UiServer.WaitFor(() => _ui.Model.AddressExists(visa)), "the new instrument never reached the model");
            return visa;
        }

        /// <summary>
        /// The call receives a success callback and an error callback. TrySet keeps a second
        /// callback from throwing, and an error string becomes an exception that Result rethrows.
        /// The wait fails the test after 30 seconds with no answer.
        /// </summary>
        private static T Await<T>(Action<Action<T>, Action<string>> call)
        {
            var done = new TaskCompletionSource<T>();
            call(v => done.TrySetResult(v), e => done.TrySetException(new Exception(e)));
            Assert.True(done.Task.Wait(30000), "no answer");
            return done.Task.Result;
        }

        [Fact]
        public void StartSequenceTakesTheSnapshotAliasesAndVersionNoticeIntoAFreshModel()
        {
            string visa = AddLanInstrument("inst10");
            // A null result means that the alias was accepted, while a refusal comes back as a
            // string (see the empty-name test).
            Assert.Null(_ui.Api.AddAlias("StartDmm", visa, null));

            // A second service in the process does not subscribe to the server's topics: only the start sequence fills this model.
            IEventAggregator events = Task.Run(() => new EventAggregator()).Result;
            // This second service and model share the new aggregator, so the test sees only what
            // the start sequence puts into them.
            var api = new Ace2ApiServiceModule(_ui.Config, events, _ui.Container);
            var model = new UiModel(events, api);
            string version = null;
            // Passing true keeps the lambda strongly referenced, so the subscription lasts for the
            // test.
            events.GetEvent<StatusBarVersionEvent>().Subscribe(v => version = v, ThreadOption.PublisherThread, true, null);

            // The start sequence must fill the new model with the snapshot, the aliases and the
            // version notice that the asserts below check.
            new ServerSession(api, events).Start();

            Assert.True(UiServer.WaitFor(() => model.AddressExists(visa)));
            Assert.NotNull(model.GetInstrument(model.GetAddress(visa).Id));
            Assert.True(UiServer.WaitFor(() => model.GetVisaAliasesForAddress(visa).Contains("StartDmm")));
            Assert.Equal("9.1.0", version);
        }

        [Fact]
        public void RescanEndsWithItsResultOnTheStatusBar()
        {
            var results = new List<RescanResult>();
            var messages = new List<string>();
            // Handlers run on the publishing thread, which can differ from the test thread, so the
            // lists are locked.
            _ui.Events.GetEvent<RescanCompleteEvent>().Subscribe(r => { lock (results) results.Add(r); }, ThreadOption.PublisherThread, true, null);
            _ui.Events.GetEvent<StatusBarMessageEvent>().Subscribe(m => { lock (messages) messages.Add(m.Message); }, ThreadOption.PublisherThread, true, null);

            _ui.Api.DoRefreshAll();

            // The messages are checked only after the Success result has arrived, so both status
            // texts should be present by then.
            Assert.True(UiServer.WaitFor(() => { lock (results) return results.Contains(RescanResult.Success); }));
            lock (messages)
            {
                Assert.Contains("Rescan requested...", messages);
                Assert.Contains("The rescan is complete.", messages);
            }
        }

        [Fact]
        public void AliasIsAddedRenamedAndDeletedAndAnEmptyNameIsRefused()
        {
            string visa = AddLanInstrument("inst11");

            _ui.Model.ServerRequest_AddAlias("UiScope", visa, string.Empty);
            Assert.True(UiServer.WaitFor(() => _ui.Model.GetVisaAliasFromName("UiScope") != null));
            Assert.Equal(visa, _ui.Model.GetVisaAliasFromName("UiScope").Target);

            Assert.True(_ui.Model.ServerRequest_UpdateAliasName("UiScope", "UiScope2"));
            // The rename is done only when the old name has gone and the new one is present.
            Assert.True(UiServer.WaitFor(() => _ui.Model.GetVisaAliasFromName("UiScope") == null && _ui.Model.GetVisaAliasFromName("UiScope2") != null));

            Assert.True(_ui.Model.ServerRequest_DeleteAlias("UiScope2"));
            Assert.True(UiServer.WaitFor(() => _ui.Model.GetVisaAliasFromName("UiScope2") == null));

            // An empty alias name is refused, and the refusal comes back as a string.
            Assert.IsType<string>(_ui.Api.AddAlias(string.Empty, visa, null));
        }

        [Fact]
        public void VisaAnd488OptionsAreReadAndSaved()
        {
            ArgMap options = Await<ArgMap>((ok, err) => _ui.Api.GetVisaOptionsAsync(ok, err));
            // The options are written and then read back in a fresh call, so the asserts check
            // what the server stored.
            options.SetStringValue("Logging", "EVENTVIEWER");
            options.SetBoolValue("DefaultLockWait", true);
            Await<ArgMap>((ok, err) => _ui.Api.UpdateVisaOptionsAsync(options, ok, err));

            ArgMap saved = Await<ArgMap>((ok, err) => _ui.Api.GetVisaOptionsAsync(ok, err));
            Assert.Equal("EVENTVIEWER", saved.GetStringValue("Logging"));
            Assert.True(saved.GetBoolValue("DefaultLockWait"));
            // The service's legacy PXI format flag agrees with the stored option.
            Assert.Equal(saved.GetBoolValue("UseLegacyPxiInstrFormat"), _ui.Api.GetUseLegacyPxiFormat());

            ArgMap options488 = Await<ArgMap>((ok, err) => _ui.Api.GetKeysight488OptionsAsync(ok, err));
            bool enabled = options488.GetBoolValue("Agilent488Enabled");
            // The flag is inverted, so a change shows whatever its starting value was, and it is
            // left inverted afterwards.
            options488.SetBoolValue("Agilent488Enabled", !enabled);
            Await<ArgMap>((ok, err) => _ui.Api.UpdateKeysight488OptionsAsync(options488, ok, err));
            Assert.Equal(!enabled, Await<ArgMap>((ok, err) => _ui.Api.GetKeysight488OptionsAsync(ok, err)).GetBoolValue("Agilent488Enabled"));
        }

        [Fact]
        public void ConflictManagerSettingsAreReadAndSavedBack()
        {
            ArgMap settings = Await<ArgMap>((ok, err) => _ui.Api.GetVisaConflictManagerSettingsAsync(ok, err, -1));
            Assert.NotNull(settings.GetArgMap("InstalledVisaC"));
            Assert.NotNull(settings.GetArgMap("ConflictIntfRecords"));

            // The settings are saved back unchanged, and the preferred VISA is compared with an
            // empty default when it is absent.
            Await<ArgMap>((ok, err) => _ui.Api.UpdateVisaConflictManagerSettingsAsync(settings, ok, err));

            ArgMap again = Await<ArgMap>((ok, err) => _ui.Api.GetVisaConflictManagerSettingsAsync(ok, err, -1));
            Assert.Equal(settings.GetString("PreferredVisaC", string.Empty), again.GetString("PreferredVisaC", string.Empty));
        }

        [Fact]
        public void FavouriteIsChangedAndReadBack()
        {
            var updates = new List<InstrumentFavoriteStateSetting>();
            _ui.Events.GetEvent<InstrumentFavoriteStateUpdatedEvent>().Subscribe(s => { lock (updates) updates.Add(s); }, ThreadOption.PublisherThread, true, null);

            _ui.Model.ServerRequest_SetInstrumentFavoriteState("ACME-FAV-1", FavoriteValue.Enabled);
            // The update event for this identity and value must arrive before the direct read.
            Assert.True(UiServer.WaitFor(() => { lock (updates) return updates.Any(u => u.InstrumentId == "ACME-FAV-1" && u.Setting == FavoriteValue.Enabled); }));

            FavoriteValue read = Await<FavoriteValue>((ok, err) => _ui.Api.GetInstrumentFavoriteSetting("ACME-FAV-1", ok, err));
            Assert.Equal(FavoriteValue.Enabled, read);
        }

        [Fact]
        public void LanInstrumentIsTestedAddedEditedAndDeleted()
        {
            var parameters = (ArgMap)_ui.Api.GetManualAddParameters("IoAgentTcpip", "LAN instrument");
            parameters["TcpipHostName"] = "127.0.0.1";
            parameters["TcpipRemoteName"] = "inst0";
            // The device is verified against inst0 before anything is added.
            ArgMap verified = Await<ArgMap>((ok, err) => _ui.Api.VerifyDeviceManuallyAsync("IoAgentTcpip", "LAN instrument", parameters, ok, err));
            Assert.Equal(Ace2ApiConstants.DisplayState_Verified, verified.GetString("VerifyStatus", null));

            string visa = AddLanInstrument("inst12");
            var nav = new ManualConfigNavBarViewModel(_ui.Container);
            // Executing the command fills Entries with the devices offered for editing. Single
            // fails unless exactly one entry names the new address.
            nav.EditDeviceCommand.Execute();
            ManualConfigEntry entry = nav.Entries.Single(e => e.DeviceName.Contains(visa));
            var edit = (ArgMap)_ui.Api.GetManualEditParameters(entry.AgentName, entry.DeviceName);
            Assert.Equal("inst12", edit.GetString("TcpipRemoteName", null));

            // The connection is deleted by its persistent id, and the model drops the address once
            // the server reports the deletion.
            _ui.Api.DeleteConnection(_ui.Model.GetAddress(visa).PersistentId);
            Assert.True(UiServer.WaitFor(() => !_ui.Model.AddressExists(visa)));
        }

        [Fact]
        public void LanInterfaceIsAddedAndOfferedForEditing()
        {
            var nav = new ManualConfigNavBarViewModel(_ui.Container);
            nav.AddInterfaceCommand.Execute();
            ManualConfigEntry add = nav.Entries.Single(e => e.AgentName == "IoAgentTcpip");
            var parameters = (ArgMap)_ui.Api.GetManualAddParameters(add.AgentName, add.DeviceName);
            // The interface name is taken from VisaName, or from VisaInterfaceId when that is
            // absent.
            string name = parameters.GetString("VisaName", null) ?? parameters.GetString("VisaInterfaceId", null);

            Assert.IsType<ArgMap>(_ui.Api.AddOrUpdateManualDevice(add.AgentName, add.DeviceName, parameters));

            Assert.True(UiServer.WaitFor(() =>
            {
                // The entries are rebuilt on each poll, so a later server update becomes visible.
                nav.Refresh();
                nav.EditInterfaceCommand.Execute();
                return nav.Entries.Any(e => e.DeviceName == "LAN interface " + name);
            }));
        }

        [Fact]
        public void InstrumentDetailsShowAddressesAliasesAndInformation()
        {
            string visa = AddLanInstrument("inst13");
            _ui.Model.ServerRequest_AddAlias("DetailDmm", visa, string.Empty);
            string id = _ui.Model.GetAddress(visa).Id;

            // The model reports the new address as LAN with the host the test used.
            Assert.Contains(_ui.Model.GetAddressesForId(id), a => a.VisaAddress == visa && a.IsLan && a.HostOrIpAddress == "127.0.0.1");
            Assert.True(UiServer.WaitFor(() => _ui.Model.GetVisaAliasesForAddress(visa).Contains("DetailDmm")));
            Assert.IsType<InfoRecord>(_ui.Api.GetInstrumentInformation(_ui.Model.GetInstrument(id).Model));
        }

        [Fact]
        public void DriverUpdateIsOfferedOnlyForAnOlderInstalledVersion()
        {
            // The offer may arrive later, so the test waits for it. Installed 2.0.0 is offered
            // 2.5.0, while installed 2.5.0, and M9 with no version, are offered nothing.
            Assert.True(UiServer.WaitFor(() => _ui.Api.GetDriverDownloadAvailable("M7", "2.0.0") != null));
            DriverDownloadAvailableRecord update = _ui.Api.GetDriverDownloadAvailable("M7", "2.0.0");
            Assert.Equal("2.5.0", update.Version);
            Assert.Null(_ui.Api.GetDriverDownloadAvailable("M7", "2.5.0"));
            Assert.Null(_ui.Api.GetDriverDownloadAvailable("M9", null));
        }

        [Fact]
        public void NewConnectionIsReportedOnTheStatusBar()
        {
            // The view model is built before the add, so it is listening when the new connection
            // is reported.
            var statusBar = new StatusBarViewModel(_ui.Events);

            string visa = AddLanInstrument("inst14");

            Assert.True(UiServer.WaitFor(() => statusBar.Messages.Any(m => m.Message.Contains(visa))));
            // NumMessages is the message count as text.
            Assert.Equal(statusBar.Messages.Count.ToString(), statusBar.NumMessages);
        }

        [Fact]
        public void GpibInterfaceIsOfferedForEditingWithItsParameters()
        {
            var nav = new ManualConfigNavBarViewModel(_ui.Container);
            nav.EditInterfaceCommand.Execute();
            // Exactly one GPIB interface is expected. Its stored bus address is "3", and saving
            // the parameters back unchanged is accepted.
            ManualConfigEntry gpib = nav.Entries.Single(e => e.AgentName == "IoAgentGpibNi488");

            var parameters = (ArgMap)_ui.Api.GetManualEditParameters(gpib.AgentName, gpib.DeviceName);

            Assert.Equal("3", parameters.GetString("BusAddress", null));
            Assert.IsType<ArgMap>(_ui.Api.AddOrUpdateManualDevice(gpib.AgentName, gpib.DeviceName, parameters));
        }

        [Fact]
        public void NavigationJournalGoesBackToThePreviousScreen()
        {
            var journal = new GlobalNavigationJournal();
            var instruments = new NavigationRecord("NavBarRegion", new Uri("MainNavBarView?Level1=Instruments", UriKind.Relative));
            var chassis = new NavigationRecord("NavBarRegion", new Uri("MainNavBarView?Level1=Chassis", UriKind.Relative));
            journal.RecordNavigation(instruments);
            // One recorded screen leaves nothing to go back to.
            Assert.False(journal.CanGoBack());
            journal.RecordNavigation(chassis);
            Assert.True(journal.CanGoBack());

            // GoBack returns the same record instance that was recorded first, after which there
            // is nothing more to go back to.
            Assert.Same(instruments, journal.GoBack());
            Assert.False(journal.CanGoBack());
        }
    }
}
