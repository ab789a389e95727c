using System;
using System.Threading;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Model;
using ACE2_UI.Properties;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    using Resources = ACE2_UI.Properties.Resources;

    /// <summary>
    /// What the UI asks the discovery server for when it starts: it waits until the server serves, then takes the
    /// configuration snapshot into the model, the VISA aliases, the driver updates and the outstanding mitigation
    /// messages, and puts the version-update notice and the 32-bit VISA state on the status bar.
    /// </summary>
    public class ServerSession
    {
        private const int LoadTimeout = 30000;

        private readonly IAce2ApiServiceModule _api;
        private readonly IEventAggregator _ea;

        public ServerSession(IAce2ApiServiceModule api, IEventAggregator ea)
        {
            _api = api;
            _ea = ea;
        }

        /// <summary>Runs the start sequence on the calling thread; the replies arrive on the bus's threads.</summary>
        public void Start()
        {
            bool told = false;
            while (!_api.WaitForDiscoveryServiceReady())
            {
                if (!told)
                {
                    Status(Resources.ErrorNoServerCommunication, NotificationMessageType.Critical);
                    told = true;
                }
                Thread.Sleep(1000);
            }

            _api.GetServerSnapshotAsync(LoadTimeout, _api.ProcessSnapshotData, Failed);
            _api.GetAllVisaAliasesAsync(LoadTimeout, _api.ProcessAliasData, Failed);
            _api.GetDriverUpdatesAsync(LoadTimeout, DriversReceived, Failed);
            _api.GetOutstandingMitigationSettingsAsync(_api.UpdateAllOutstandingServiceMitigations, Failed);

            var update = _api.GetIolsUpdateInformation() as UpdateRecord;
            if (update != null && update.IsNewIolsVersionAvailable && !update.DisableChecks && !update.SkipVersion)
            {
                _ea.GetEvent<StatusBarVersionEvent>().Publish(update.AvailableIolsVersion);
            }

            _api.GetIols32BitVisaStatusAsync(
                arg => _ea.GetEvent<StatusBar32BitVisaStatusEvent>().Publish(arg.GetString("Iols32BitVisaStatus", string.Empty)),
                Failed);
        }

        /// <summary>The drivers the server knows (the same lists as its DriverUpdates announcement) go to the model.</summary>
        private void DriversReceived(ArgMap arg)
        {
            if (arg.ContainsKey("IviDrivers"))
            {
                _ea.GetEvent<ServiceDriversUpdatedEvent>().Publish(_api.GetPublishedDriverInfo(arg));
            }
            if (arg.ContainsKey("SfpDrivers"))
            {
                _ea.GetEvent<ServiceSfpsUpdatedEvent>().Publish(_api.GetPublishedSfpInfo(arg));
            }
        }

        private void Failed(string message)
        {
            Status(message, NotificationMessageType.Serious);
        }

        private void Status(string message, NotificationMessageType type)
        {
            _ea.GetEvent<StatusBarMessageEvent>().Publish(new NotificationMessage(message, type));
        }
    }
}
