/*
 * Declares the calls the UI makes on the discovery server. Most take success and error callbacks
 * and return at once; the reply arrives later as an ArgMap, or as an error message. ServerSession
 * first polls the readiness check, then issues the snapshot, alias, driver, mitigation and
 * VISA-status requests, passing this interface's own Process/Update methods as their success
 * callbacks. The global commands and chassis pages call the rest.
 */
using System;
using System.Collections.Generic;

using Agilent.Tlo.Kf.Comm;
using Agilent.ACE2.SharedNames;

using ACE2_UI.Model;
using ACE2_UI.Modules.ChassisInformationModule;

namespace ACE2_UI.Interface_Definitions
{
    /// <summary>
    /// The discovery server's API as the views, the model and the shell call it (implemented by Ace2ApiServiceModule).
    /// </summary>
    public interface IAce2ApiServiceModule
    {
        /// <summary>
        /// ServerSession polls this once a second until it returns true, showing the
        /// no-communication message only once.
        /// </summary>
        bool WaitForDiscoveryServiceReady();
        /// <summary>
        /// The success callback receives the server's reply map and the error callback a message;
        /// timeoutMSec bounds the wait.
        /// </summary>
        void GetServerSnapshotAsync(int timeoutMSec, Action<ArgMap> success, Action<string> error);
        void ProcessSnapshotData(ArgMap data);
        void GetAllVisaAliasesAsync(int timeoutMSec, Action<ArgMap> success, Action<string> error);
        void ProcessAliasData(ArgMap data);
        void GetDriverUpdatesAsync(int timeoutMSec, Action<ArgMap> success, Action<string> error);
        /// <summary>
        /// ServerSession calls these only when the reply holds the IviDrivers or SfpDrivers key,
        /// respectively.
        /// </summary>
        List<DriverRecord> GetPublishedDriverInfo(ArgMap rep);
        List<SfpRecord> GetPublishedSfpInfo(ArgMap rep);
        void GetOutstandingMitigationSettingsAsync(Action<ArgMap> success, Action<string> error);
        void UpdateAllOutstandingServiceMitigations(ArgMap payload);
        void DoRefreshAll();
        /// <summary>
        /// Returned untyped; ServerSession treats anything other than an UpdateRecord as no update.
        /// </summary>
        object GetIolsUpdateInformation();
        void GetIols32BitVisaStatusAsync(Action<ArgMap> success, Action<string> error);

        object AddAlias(string aliasName, string visaId, string siclId);
        object UpdateAliasName(string oldAliasName, string newAliasName);
        object UpdateAliasMapping(string aliasName, string visaId, string siclId);
        object UpdateAliasNameAndMapping(string oldAliasName, string newAliasName, string visaId, string siclId);
        object DeleteAlias(string aliasName);

        object RenumberChassis(int oldNumber, int newNumber);
        object DeleteChassis(int chassisNumber);
        /// <summary>
        /// Instruments are deleted by their address's PersistentId; interfaces by the id the
        /// command received.
        /// </summary>
        void DeleteConnection(string id);

        DriverDownloadAvailableRecord GetDriverDownloadAvailable(string modelNumber, string version);
        /// <summary>
        /// A timeoutMsec of -1 is the default when none is given.
        /// </summary>
        object GetInstrumentInformation(string model, int timeoutMsec = -1);
        void GetInstrumentFavoriteSetting(string instrumentId, Action<FavoriteValue> success, Action<string> error);
        void ChangeInstrumentFavoriteSettingAsync(string instrumentId, FavoriteValue newSetting, Action<FavoriteValue> success, Action<string> failure);
        object GetManualEditParameters(string agent, string name);

        void GetVisaOptionsAsync(Action<ArgMap> success, Action<string> error);
        void UpdateVisaOptionsAsync(ArgMap parameters, Action<ArgMap> success, Action<string> error);
        void GetKeysight488OptionsAsync(Action<ArgMap> success, Action<string> error);
        void UpdateKeysight488OptionsAsync(ArgMap parameters, Action<ArgMap> success, Action<string> error);
        /// <summary>
        /// Unlike the other requests, this one takes its timeout after the callbacks.
        /// </summary>
        void GetVisaConflictManagerSettingsAsync(Action<ArgMap> success, Action<string> error, int timeoutMSec);
        void UpdateVisaConflictManagerSettingsAsync(ArgMap parameters, Action<ArgMap> success, Action<string> error);
        void GetPXIActiveResourceManagerAsync(Action<ArgMap> success, Action<string> error);
        bool GetUseLegacyPxiFormat(int waitMsec = -1);

        void GetTriggerInformationAsync(int chassisNumber, Action<ArgMap> success, Action<string> error);
        void UpdateTriggerInformationAsync(int chassisNumber, TriggerInformationRecord triggerInformation, Action<ArgMap> success, Action<string> error);
        TriggerInformationRecord DecodeTriggerInformationData(int chassisNumber, ArgMap triggerInformationData);
        ChassisInfo DecodeChassisInfomation(int chassisNumber, ArgMap triggerInformationData);
        void UpdateChassisInformation(ChassisInfo chassisInfo, Action<ArgMap> success, Action<string> error);

        /// <summary>
        /// The global commands call these three only when their string argument is non-empty.
        /// </summary>
        void ShowWebPage(string host);
        void LaunchApplication(string path, string parameter);
        void GoToInstrumentOnCompanyWeb(string model);
    }
}
