using System;
using System.Collections.ObjectModel;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    /// <summary>
    /// The 64-bit VISA conflict-manager settings the per-interface and general setting pages share: the installed and
    /// enabled vendors, the preferred ones, the settings list, and saving or reloading the whole set.
    /// </summary>
    public interface IVisaSettingSource
    {
        event EventHandler<EventArgs> EnabledVisaChanged;
        event EventHandler<EventArgs> EnabledVisaNetChanged;
        event EventHandler<EventArgs> PreferredVisaChanged;
        event EventHandler<EventArgs> PreferredVisaNetChanged;

        ObservableCollection<VisaVendorViewModel> InstalledVisas { get; }
        ObservableCollection<VisaVendorViewModel> EnabledVisas { get; }
        ObservableCollection<VisaVendorViewModel> InstalledVisaNets { get; }
        ObservableCollection<VisaVendorViewModel> EnabledVisaNets { get; }
        VisaVendorViewModel PreferredVisa { get; set; }
        VisaVendorViewModel PreferredVisaNet { get; set; }
        ObservableCollection<SettingViewModel> Settings { get; }

        void SaveChanges(Action successCallback, Action<string> failCallback);
        void Load();
    }
}
