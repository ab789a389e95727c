/*
 * Loads the 64-bit VISA conflict-manager settings from the backend service, turns them into vendor
 * lists and a list of per-interface settings, and sends edits back through SaveChanges. ViewLoaded
 * registers the detail view types and starts an asynchronous load. ParseData then rebuilds the
 * installed, enabled and preferred vendor state and the settings list, and reselects the previous
 * setting by name. Selecting a setting navigates the detail region to its view with a query
 * carrying the view-model type and the setting name, and OnNavigatedTo binds that view to the
 * selection. A dirty setting blocks selection changes and navigation unless a load is in progress,
 * and IsEnable changes on vendors arrive as weak events that rebuild both enabled lists and raise
 * the change events.
 */
namespace ACE2_UI.Modules.VisaSettingsModule
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;

    using Agilent.Tlo.Kf.Comm;
    using ACE2_UI.Interface_Definitions;
    using ACE2_UI.Infrastructure;
    using ACE2_UI.UI;
    using ACE2_UI.Utilities;

    using Microsoft.Practices.Prism;
    using Microsoft.Practices.Prism.Events;
    using Microsoft.Practices.Prism.Logging;
    using Microsoft.Practices.Prism.Regions;
    using Microsoft.Practices.Unity;

    using Resources = ACE2_UI.Properties.Resources;

    /// <summary>
    /// Child setting view models are built with this instance as a constructor argument. It raises
    /// its four change events whenever the enabled lists are rebuilt or a preferred vendor is
    /// reassigned.
    /// </summary>
    public class ConfigureVisa64BitSettingsViewModel : CommonUIViewModelBase, IVisaSettingSource, IWeakEventListener, IHelper
    {
        /// <summary>
        /// Destination navigation parameter.
        /// </summary>
        private const string Destination_Parameter = "Destination";

        /// <summary>
        /// Model name navigation parameter.
        /// </summary>
        public const string ModelName_Parameter = "ModelName";

        /// <summary>
        /// the container.
        /// </summary>
        private readonly IUnityContainer mContainer;

        /// <summary>
        /// The region manager.
        /// </summary>
        private readonly IRegionManager mRegionManager;

        /// <summary>
        /// The API service.
        /// </summary>
        private readonly IAce2ApiServiceModule mApi;

        /// <summary>
        /// the selected setting.
        /// </summary>
        private SettingViewModel mSelectedSetting;

        /// <summary>
        /// the preferred visa.
        /// </summary>
        private VisaVendorViewModel mPreferredVisa;

        /// <summary>
        /// the preferred visa.Net
        /// </summary>
        private VisaVendorViewModel mPreferredVisaNet;

        /// <summary>
        /// Show loading view module.
        /// </summary>
        private bool mIsLoading;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigureVisa64BitSettingsViewModel"/> class.
        /// </summary>
        /// <param name="container">
        /// The container.
        /// </param>
        /// <param name="regionManager">
        /// The region manager.
        /// </param>
        public ConfigureVisa64BitSettingsViewModel(IUnityContainer container, IRegionManager regionManager)
        {
            this.mContainer = container;
            this.mRegionManager = regionManager;
            // The API service is resolved once and serves both the load
            // (GetVisaConflictManagerSettingsAsync) and the save
            // (UpdateVisaConflictManagerSettingsAsync). The container is kept so the error paths
            // can resolve the logger and event aggregator later.
            this.mApi = container.Resolve<IAce2ApiServiceModule>();
        }

        /// <summary>
        /// the settings.
        /// </summary>
        private readonly ObservableCollection<SettingViewModel> mSettings = new ObservableCollection<SettingViewModel>();

        /// <summary>
        /// Gets the settings.
        /// </summary>
        public ObservableCollection<SettingViewModel> Settings
        {
            get
            {
                // The same collection instance lives for the whole life of the view model;
                // ParseData clears and refills it rather than replacing it, so bindings to
                // Settings stay attached.
                return this.mSettings;
            }
        }
      
        /// <summary>
        /// Gets or sets the selected setting.
        /// </summary>
        public SettingViewModel SelectedSetting
        {
            get
            {
                return this.mSelectedSetting;
            }

            set
            {
                // Only a real change goes on, so assigning the current setting again neither
                // raises PropertyChanged nor navigates a second time.
                if (this.mSelectedSetting != value)
                {
                    if (this.mSelectedSetting != null)
                    {
                        // A setting with unsaved edits cannot be left: the accept/cancel notice is
                        // shown and the field keeps the old setting. While IsLoading is true this
                        // guard is skipped, so ParseData can swap in freshly built settings even
                        // when the old ones report dirty.
                        if (this.mSelectedSetting.IsDirty() && !this.mIsLoading)
                        {
                            this.ShowNavigateMessage();
                            return;
                        }
                    }

                    // The field is set and PropertyChanged raised before navigating, because
                    // OnNavigatedTo binds the detail view to SelectedSetting and must see the new
                    // value.
                    this.mSelectedSetting = value;
                    this.OnPropertyChanged("SelectedSetting");
                    // NavigateToSetting returns at once for null, so clearing the selection only
                    // raises PropertyChanged.
                    this.NavigateToSetting(this.mSelectedSetting);
                }
            }
        }

        /// <summary>
        /// Gets or sets the IsLoading value.
        /// </summary>
        public bool IsLoading
        {
            get
            {
                return this.mIsLoading;
            }

            set
            {
                // The equality check avoids redundant notifications; the SelectedSetting setter
                // and ConfirmNavigationRequest read the field directly.
                if (this.mIsLoading != value)
                {
                    this.mIsLoading = value;
                    this.OnPropertyChanged("IsLoading");
                }
            }
        }

        /// <summary>
        /// Invoked when the view and data are loaded.
        /// </summary>
        public void ViewLoaded()
        {
            // IsLoading is raised first so the dirty-setting guards in the SelectedSetting setter
            // and ConfirmNavigationRequest stay off until ParseData finishes and sets it back to
            // false.
            this.IsLoading = true;
            // Initialize must run before any selection is made, because NavigateToSetting and
            // OnNavigatedTo index mViewTypes, and the Dictionary indexer throws
            // KeyNotFoundException for a type name that was never registered.
            this.Initialize();
            this.LoadData();
        }

        /// <summary>
        /// the view types.
        /// </summary>
        private readonly Dictionary<string, Type> mViewTypes = new Dictionary<string, Type>();

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private void Initialize()
        {
            // Keys are the view-model class names that NavigateToSetting sends as the Destination
            // parameter. Assigning through the indexer rather than Add lets ViewLoaded run more
            // than once without a duplicate-key exception.
            this.mViewTypes[typeof(Visa64BitGeneralSettingViewModel).Name] = typeof(Visa64BitGeneralSettingView);
            this.mViewTypes[typeof(Visa64BitInterfaceSettingViewModel).Name] = typeof(Visa64BitInterfaceSettingView);
        }

        /// <summary>
        /// Loads the data.
        /// </summary>
        private void LoadData()
        {
            // On a reload the current setting shows a loading notice; on the first load there is
            // no selection yet, so nothing is shown.
            if (this.SelectedSetting != null)
            {
                this.SelectedSetting.NotificationText = SR.GetString("ConflictManagerLoadingMessage");
            }

            // The call returns at once. ParseData runs when the settings arrive, and the error
            // lambda runs on failure.
            this.mApi.GetVisaConflictManagerSettingsAsync(
                this.ParseData,
                error =>
                {
                    // A failure is reported three ways: in the log when a logger is registered, in
                    // the selected setting's notification text, and as a Serious status-bar
                    // message published through the event aggregator.
                    ILoggerFacade logger = this.mContainer.Resolve<ILoggerFacade>();

                    if (logger != null)
                    {
                        string message = string.Format("In ConfigureVisa64BitSettingsViewModel.LoadData, an error was returned from GetVisaConflictManagerSettingsAsync: {0}", error);
                        logger.Log(message, Category.Exception, Priority.Medium);
                    }

                    if (this.SelectedSetting != null)
                    {
                        this.SelectedSetting.NotificationText = Resources.ConflictManagerLoadingErrorMessage;
                    }

                    var eventAggregator = this.mContainer.Resolve<IEventAggregator>();
                    NotificationMessage msg = new NotificationMessage(Resources.ConflictManagerLoadingErrorMessage, NotificationMessageType.Serious);
                    eventAggregator.GetEvent<StatusBarMessageEvent>().Publish(msg);
                },
                30000);
        }

        /// <summary>
        /// Parses the data.
        /// </summary>
        /// <param name="map">The map.</param>
        private void ParseData(ArgMap map)
        {
            // The whole rebuild runs inside one action, so a malformed map lands in the catch
            // below instead of escaping. For example, a key that is not a string or a value that
            // is not a bool makes the casts throw InvalidCastException.
            Action action = () =>
                {
                    try
                    {
                        // IsLoading is set again here because Load calls LoadData without setting
                        // it. It stays true until the end of the try, so the selection changes
                        // below bypass the dirty guard.
                        this.IsLoading = true;
                        this.mInstalledVisas.Clear();
                        // Each entry of InstalledVisaC maps a vendor name to its enabled flag. A
                        // new VisaVendorViewModel is built for every entry, and AddVisaVendor also
                        // subscribes to its IsEnable changes.
                        var visaRecord = map.GetArgMap("InstalledVisaC");
                        foreach (DictionaryEntry entry in visaRecord)
                        {
                            VisaVendorViewModel visaVendorVM = new VisaVendorViewModel();
                            visaVendorVM.Name = (string)entry.Key;
                            visaVendorVM.IsEnable = (bool)entry.Value;
                            this.AddVisaVendor(visaVendorVM);
                        }

                        string preferredVisaName = map.GetString("PreferredVisaC");
                        // The preferred name is matched against the freshly built vendors. The
                        // PreferredVisa property is written so the Preferred flag moves to the new
                        // vendor; UpdateEnabledVisas below reads this value as its last selection.
                        // When no vendor matches, the field keeps its previous object, and that
                        // object's name is used instead.
                        var selectPreferredVisaVM = this.mInstalledVisas.FirstOrDefault(x => x.Name == preferredVisaName);
                        if (selectPreferredVisaVM != null)
                        {
                            this.PreferredVisa = selectPreferredVisaVM;
                        }

                        this.mInstalledVisaNets.Clear();
                        // Same steps for the .NET vendors, using the InstalledVisaNet and
                        // PreferredVisaNet keys.
                        var visaNetRecord = map.GetArgMap("InstalledVisaNet");
                        foreach (DictionaryEntry entry in visaNetRecord)
                        {
                            VisaVendorViewModel visaNetVendorVM = new VisaVendorViewModel();
                            visaNetVendorVM.Name = (string)entry.Key;
                            visaNetVendorVM.IsEnable = (bool)entry.Value;
                            this.AddVisaNetVendor(visaNetVendorVM);
                        }

                        string preferredVisaNetName = map.GetString("PreferredVisaNet");
                        var selectPreferredVisaNetVM = this.mInstalledVisaNets.FirstOrDefault(x => x.Name == preferredVisaNetName);
                        if (selectPreferredVisaNetVM != null)
                        {
                            this.PreferredVisaNet = selectPreferredVisaNetVM;
                        }

                        // Both enabled lists are rebuilt only after both installed lists and both
                        // preferences are in place. This resolves PreferredVisa and
                        // PreferredVisaNet through their setters and raises the enabled-list
                        // events.
                        this.UpdateEnabledVisas();
                        this.UpdateEnabledVisaNets();

                        // The name is captured before mSettings is cleared, because the old
                        // setting objects are replaced and can only be matched again by name.
                        string settingName = null;
                        if (this.SelectedSetting != null)
                        {
                            settingName = this.SelectedSetting.Name;
                        }

                        this.mSettings.Clear();
                        // The general setting always comes first, and the interface settings
                        // follow it.
                        this.mSettings.Add(new Visa64BitGeneralSettingViewModel(this.mContainer, this.mRegionManager, this));
                        var conflictIntfRecords = map.GetArgMap("ConflictIntfRecords");
                        List<SettingViewModel> setting = new List<SettingViewModel>();
                        foreach (DictionaryEntry entry in conflictIntfRecords)
                        {
                            // Entries whose value is not an ArgMap are skipped. Each record
                            // becomes an interface setting named by its key and filled from the
                            // record.
                            ArgMap record = entry.Value as ArgMap;
                            if (record != null)
                            {
                                Visa64BitInterfaceSettingViewModel settingVM = new Visa64BitInterfaceSettingViewModel(this.mContainer, this.mRegionManager, this);
                                settingVM.Name = entry.Key.ToString();
                                settingVM.Fill(record);
                                setting.Add(settingVM);
                            }
                        }
                        // Interface settings are collected first and then added in the order
                        // NaturalStringComparer gives on Name, so the list order does not depend
                        // on the order of entries in the map.
                        foreach (var item in setting.OrderBy(x => x.Name, new NaturalStringComparer()))
                        {
                            this.mSettings.Add(item);
                        }

                        // Restores the previous selection by name; if that name is no longer
                        // present, FirstOrDefault yields null and the selection is cleared. On a
                        // first load, or when nothing was selected, the first item (the general
                        // setting) is selected, which also navigates the detail region to it.
                        if (!string.IsNullOrEmpty(settingName))
                        {
                            this.SelectedSetting = this.mSettings.FirstOrDefault(x => x.Name == settingName);
                        }
                        else
                        {
                            this.SelectedSetting = this.mSettings.FirstOrDefault();
                        }

                        // SetClean runs after Fill and after reselection, so the loaded values are
                        // the starting point for later IsDirty checks.
                        foreach (var item in this.mSettings)
                        {
                            item.SetClean();
                        }

                        this.IsLoading = false;
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the rebuild is logged when a logger resolves and is
                        // reported as a Serious status-bar message; the exception is not rethrown.
                        this.IsLoading = false;
                        string message = string.Format("In ConfigureVisa64BitSettingsViewModel.ParseData, an exception was caught and suppressed: {0}", ex.Message);
                        // eat the exception.
                        ILoggerFacade logger = this.mContainer.Resolve<ILoggerFacade>();

                        if (logger != null)
                        {
                            logger.Log(message, Category.Exception, Priority.Medium);
                        }

                        IEventAggregator eventAggregator = this.mContainer.Resolve<IEventAggregator>();
                        NotificationMessage msg = new NotificationMessage(Resources.ConflictManagerLoadingErrorMessage, NotificationMessageType.Serious);
                        eventAggregator.GetEvent<StatusBarMessageEvent>().Publish(msg);
                    }
                };

            // BeginInvoke queues the action asynchronously on the UI dispatcher, so ParseData
            // returns before the rebuild is done.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }

        /// <summary>
        /// update enabled visas.
        /// </summary>
        private void UpdateEnabledVisas()
        {
            // The last selection is read before the list is cleared; a null preference becomes an
            // empty string.
            string lastSelection = this.PreferredVisa == null ? string.Empty : this.PreferredVisa.Name;

            if (this.mEnabledVisas.Any())
            {
                this.mEnabledVisas.Clear();
            }

            // The shared EmptyVendor placeholder is always the first entry, so the list is never
            // empty and always offers the no-preference choice. EmptyVendor is static, so every
            // instance of this view model holds the same object.
            this.mEnabledVisas.Add(EmptyVendor);

            // Only installed vendors whose IsEnable is true are offered. Example: installed A
            // (enabled) and B (disabled) give the list [no preference, A].
            var vendors = from x in this.mInstalledVisas
                          where x.IsEnable
                          select x;
            foreach (var vendor in vendors)
            { 
                this.mEnabledVisas.Add(vendor);
            }

            // The previous choice survives only if it is still in the enabled list; otherwise the
            // preference falls back to the placeholder. With the list [no preference, A], a
            // previous preference of A stays A, while B becomes the placeholder. A name equal to
            // the no-preference label also takes the placeholder branch.
            if (lastSelection != NoPreference && this.mEnabledVisas.Any(x => x.Name == lastSelection))
            {
                this.PreferredVisa = this.mEnabledVisas.FirstOrDefault(x => x.Name == lastSelection);
            }
            else
            {
                this.PreferredVisa = EmptyVendor;
            }

            // EnabledVisaChanged is raised on every rebuild, even when the list content is
            // unchanged.
            this.OnEnabledVisaChanged();
        }

        /// <summary>
        /// update enabled visa.Nets.
        /// </summary>
        private void UpdateEnabledVisaNets()
        {
            // Mirrors UpdateEnabledVisas for the .NET vendors. It uses EmptyNetVendor, a separate
            // placeholder object, so the Preferred flag set on one list's placeholder does not
            // show in the other list.
            string lastSelection = this.PreferredVisaNet == null ? string.Empty : this.PreferredVisaNet.Name;

            if (this.mEnabledVisaNets.Any())
            {
                this.mEnabledVisaNets.Clear();
            }

            this.mEnabledVisaNets.Add(EmptyNetVendor);

            var vendors = from x in this.mInstalledVisaNets
                          where x.IsEnable
                          select x;
            foreach (var vendor in vendors)
            {
                this.mEnabledVisaNets.Add(vendor);
            }

            if (lastSelection != NoPreference && this.mEnabledVisaNets.Any(x => x.Name == lastSelection))
            {
                this.PreferredVisaNet = this.mEnabledVisaNets.FirstOrDefault(x => x.Name == lastSelection);
            }
            else
            {
                this.PreferredVisaNet = EmptyNetVendor;
            }

            this.OnEnabledVisaNetChanged();
        }

        /// <summary>
        /// the installed visas.
        /// </summary>
        private readonly ObservableCollection<VisaVendorViewModel> mInstalledVisas = new ObservableCollection<VisaVendorViewModel>();

        /// <summary>
        /// Gets the installed visas.
        /// </summary>
        public ObservableCollection<VisaVendorViewModel> InstalledVisas
        {
            get
            {
                return this.mInstalledVisas;
            }
        }

        /// <summary>
        /// the enabled visas.
        /// </summary>
        private readonly ObservableCollection<VisaVendorViewModel> mEnabledVisas = new ObservableCollection<VisaVendorViewModel>();

        /// <summary>
        /// Gets the enabled visas.
        /// </summary>
        public ObservableCollection<VisaVendorViewModel> EnabledVisas
        {
            get
            {
                return this.mEnabledVisas;
            }
        }
        
        /// <summary>
        /// Gets or sets the preferred visa.
        /// </summary>
        public VisaVendorViewModel PreferredVisa
        {
            get
            {
                return this.mPreferredVisa;
            }

            set
            {
                // Preferred is cleared on the outgoing vendor before it is set on the incoming
                // one, so the flag moves rather than being copied.
                if (this.mPreferredVisa != value)
                {
                    if (this.mPreferredVisa != null)
                    {
                        this.mPreferredVisa.Preferred = false;
                    }

                    this.mPreferredVisa = value;

                    if (this.mPreferredVisa != null)
                    {
                        this.mPreferredVisa.Preferred = true;
                    }

                    // Subscribers to PreferredVisaChanged are notified before bindings receive the
                    // PropertyChanged notification.
                    this.OnPreferredVisaChanged();
                    this.OnPropertyChanged("PreferredVisa");
                }
            }
        }

        /// <summary>
        /// the installed visa.Nets.
        /// </summary>
        private readonly ObservableCollection<VisaVendorViewModel> mInstalledVisaNets = new ObservableCollection<VisaVendorViewModel>();

        /// <summary>
        /// Gets the installed visa.Nets.
        /// </summary>
        public ObservableCollection<VisaVendorViewModel> InstalledVisaNets
        {
            get
            {
                return this.mInstalledVisaNets;
            }
        }

        /// <summary>
        /// the enabled visa.Nets.
        /// </summary>
        private readonly ObservableCollection<VisaVendorViewModel> mEnabledVisaNets = new ObservableCollection<VisaVendorViewModel>();

        /// <summary>
        /// Gets the enabled visa.Nets.
        /// </summary>
        public ObservableCollection<VisaVendorViewModel> EnabledVisaNets
        {
            get
            {
                return this.mEnabledVisaNets;
            }
        }

        /// <summary>
        /// Gets or sets the preferred visa.Net.
        /// </summary>
        public VisaVendorViewModel PreferredVisaNet
        {
            get
            {
                return this.mPreferredVisaNet;
            }

            set
            {
                // Same flag handoff as PreferredVisa, for the .NET vendor list.
                if (this.mPreferredVisaNet != value)
                {
                    if (this.mPreferredVisaNet != null)
                    {
                        this.mPreferredVisaNet.Preferred = false;
                    }

                    this.mPreferredVisaNet = value;

                    if (this.mPreferredVisaNet != null)
                    {
                        this.mPreferredVisaNet.Preferred = true;
                    }

                    this.OnPreferredVisaNetChanged();
                    this.OnPropertyChanged("PreferredVisaNet");
                }
            }
        }

        #region event handler
        /// <summary>
        /// Fires when enabled visa changed.
        /// </summary>
        private EventHandler<EventArgs> mEnabledVisaChanged;

        /// <summary>
        /// Occurs when on enabled visa changed.
        /// </summary>
        public event EventHandler<EventArgs> EnabledVisaChanged
        {
            add
            {
                // Lock-free subscription: the current delegate is read, a combined delegate is
                // built, and Interlocked.CompareExchange stores it only if the field still holds
                // the delegate that was read. If another thread changed the field in between,
                // CompareExchange returns that newer delegate and the loop retries with it, so no
                // concurrent subscription is lost.
                EventHandler<EventArgs> handler = this.mEnabledVisaChanged;
                EventHandler<EventArgs> refHandler;
                do
                {
                    refHandler = handler;
                    EventHandler<EventArgs> newHandler = (EventHandler<EventArgs>)Delegate.Combine(refHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.mEnabledVisaChanged, newHandler, refHandler);
                }
                while (handler != refHandler);
            }

            remove
            {
                // Same retry loop with Delegate.Remove. Removing a handler that was never added
                // leaves the delegate unchanged, and the loop ends after one pass.
                EventHandler<EventArgs> handler = this.mEnabledVisaChanged;
                EventHandler<EventArgs> refHandler;
                do
                {
                    refHandler = handler;
                    EventHandler<EventArgs> newHandler = (EventHandler<EventArgs>)Delegate.Remove(refHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.mEnabledVisaChanged, newHandler, refHandler);
                } while (handler != refHandler);
            }
        }

        /// <summary>
        /// Fires when enabled visa.Net changed.
        /// </summary>
        private EventHandler<EventArgs> mEnabledVisaNetChanged;

        /// <summary>
        /// Occurs when on enabled visa.Net changed.
        /// </summary>
        public event EventHandler<EventArgs> EnabledVisaNetChanged
        {
            add
            {
                // Same compare-and-swap loop as EnabledVisaChanged, on mEnabledVisaNetChanged.
                EventHandler<EventArgs> handler = this.mEnabledVisaNetChanged;
                EventHandler<EventArgs> refHandler;
                do
                {
                    refHandler = handler;
                    EventHandler<EventArgs> newHandler = (EventHandler<EventArgs>)Delegate.Combine(refHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.mEnabledVisaNetChanged, newHandler, refHandler);
                }
                while (handler != refHandler);
            }

            remove
            {
                EventHandler<EventArgs> handler = this.mEnabledVisaNetChanged;
                EventHandler<EventArgs> refHandler;
                do
                {
                    refHandler = handler;
                    EventHandler<EventArgs> newHandler = (EventHandler<EventArgs>)Delegate.Remove(refHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.mEnabledVisaNetChanged, newHandler, refHandler);
                } while (handler != refHandler);
            }
        }

        /// <summary>
        /// Fires when preferredvisa  changed.
        /// </summary>
        private EventHandler<EventArgs> mPreferredVisaChanged;

        /// <summary>
        /// Occurs when on preferredvisa changed.
        /// </summary>
        public event EventHandler<EventArgs> PreferredVisaChanged
        {
            add
            {
                // Same compare-and-swap loop, on mPreferredVisaChanged.
                EventHandler<EventArgs> handler = this.mPreferredVisaChanged;
                EventHandler<EventArgs> refHandler;
                do
                {
                    refHandler = handler;
                    EventHandler<EventArgs> newHandler = (EventHandler<EventArgs>)Delegate.Combine(refHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.mPreferredVisaChanged, newHandler, refHandler);
                }
                while (handler != refHandler);
            }

            remove
            {
                EventHandler<EventArgs> handler = this.mPreferredVisaChanged;
                EventHandler<EventArgs> refHandler;
                do
                {
                    refHandler = handler;
                    EventHandler<EventArgs> newHandler = (EventHandler<EventArgs>)Delegate.Remove(refHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.mPreferredVisaChanged, newHandler, refHandler);
                } while (handler != refHandler);
            }
        }

        /// <summary>
        /// Fires when preferred visa.Net changed.
        /// </summary>
        private EventHandler<EventArgs> mPreferredVisaNetChanged;

        /// <summary>
        /// Occurs when on preferred visa.Net changed.
        /// </summary>
        public event EventHandler<EventArgs> PreferredVisaNetChanged
        {
            add
            {
                // Same compare-and-swap loop, on mPreferredVisaNetChanged.
                EventHandler<EventArgs> handler = this.mPreferredVisaNetChanged;
                EventHandler<EventArgs> refHandler;
                do
                {
                    refHandler = handler;
                    EventHandler<EventArgs> newHandler = (EventHandler<EventArgs>)Delegate.Combine(refHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.mPreferredVisaNetChanged, newHandler, refHandler);
                }
                while (handler != refHandler);
            }

            remove
            {
                EventHandler<EventArgs> handler = this.mPreferredVisaNetChanged;
                EventHandler<EventArgs> refHandler;
                do
                {
                    refHandler = handler;
                    EventHandler<EventArgs> newHandler = (EventHandler<EventArgs>)Delegate.Remove(refHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref this.mPreferredVisaNetChanged, newHandler, refHandler);
                } while (handler != refHandler);
            }
        }
        #endregion

        /// <summary>
        /// Saves the changes.
        /// </summary>
        /// <param name="successCallback">The succes callback.</param>
        /// <param name="failCallback">The fail callback.</param>
        public void SaveChanges(Action successCallback, Action<string> failCallback)
        {
            // The map mirrors the keys ParseData reads: ConflictIntfRecords, InstalledVisaC,
            // PreferredVisaC, InstalledVisaNet and PreferredVisaNet.
            ArgMap map = new ArgMap();
            
            ArgMap intfRecords = new ArgMap();
            // Only interface settings are written; the general setting has no record of its own
            // here. Each record is keyed by the setting's Name and holds the C and .NET lists from
            // ToVisaArgMap and ToVisaNetArgMap.
            foreach (Visa64BitInterfaceSettingViewModel item in this.mSettings.Where(x => x is Visa64BitInterfaceSettingViewModel))
            {
                ArgMap intfRecord = new ArgMap();
                intfRecord.Add("IntfVisaCList", item.ToVisaArgMap());
                intfRecord.Add("IntfVisaNetList", item.ToVisaNetArgMap());

                intfRecords.Add(item.Name, intfRecord);
            }
            map.Add("ConflictIntfRecords", intfRecords);

            // The enable flags are read from the installed vendor objects themselves, so any
            // change made on those shared objects is included.
            ArgMap installedVisaC = new ArgMap();
            foreach (var item in this.mInstalledVisas)
            {
                installedVisaC.Add(item.Name, item.IsEnable);
            }
            map.Add("InstalledVisaC", installedVisaC);

            // After UpdateEnabledVisas has run, choosing no preference leaves the placeholder
            // selected, so its name (the no-preference label) is sent rather than an empty string.
            // The empty string is used only while PreferredVisa is null.
            map.Add("PreferredVisaC", (this.PreferredVisa == null) ? string.Empty : this.PreferredVisa.Name);

            ArgMap installedVisaNet = new ArgMap();
            foreach (var item in this.mInstalledVisaNets)
            {
                installedVisaNet.Add(item.Name, item.IsEnable);
            }
            map.Add("InstalledVisaNet", installedVisaNet);

            map.Add("PreferredVisaNet", (this.PreferredVisaNet == null) ? string.Empty : this.PreferredVisaNet.Name);

            // Both callbacks are optional; a null one is simply not called. The outcome is
            // reported only through them, and nothing here reloads the settings or marks them
            // clean after a successful save.
            this.mApi.UpdateVisaConflictManagerSettingsAsync(
                map,
                data =>
                    {
                        if (successCallback != null)
                        {
                            successCallback();
                        }
                    },
                error =>
                    {
                        if (failCallback != null)
                        {
                            failCallback(error);
                        }
                    });
        }

        /// <summary>
        /// reload Data.
        /// </summary>
        public void Load()
        {
            // Unlike ViewLoaded, this reload neither sets IsLoading first nor calls Initialize, so
            // mViewTypes must already be filled by an earlier ViewLoaded before the reselection
            // navigates. IsLoading is set once ParseData's action starts.
            this.LoadData();
        }

        /// <summary>
        /// the main display name for the no preference property.
        /// </summary>
        private static string NoPreference = SR.GetString("LabelNoPreference");

        /// <summary>
        /// The no preference visa vendor.
        /// </summary>
        private static readonly VisaVendorViewModel EmptyVendor = new VisaVendorViewModel { Name = NoPreference};
        /// <summary>
        /// The no preference visa.Net vendor.
        /// </summary>
        private static readonly VisaVendorViewModel EmptyNetVendor = new VisaVendorViewModel { Name = NoPreference };

        #region IWeakEventListener implement
        /// <summary>
        /// add Visa Vendor.
        /// </summary>
        /// <param name="visaVendor">visaVendor.</param>
        private void AddVisaVendor(VisaVendorViewModel visaVendor)
        {
            this.mInstalledVisas.Add(visaVendor);
            // The subscription goes through PropertyChangedEventManager as a weak event, so the
            // vendor does not keep this view model alive. Notifications for the IsEnable property
            // arrive in ReceiveWeakEvent.
            PropertyChangedEventManager.AddListener(visaVendor, this, "IsEnable");
        }

        /// <summary>
        /// add Visa.Net Vendor.
        /// </summary>
        /// <param name="visaNetVendor">visaNetVendor</param>
        private void AddVisaNetVendor(VisaVendorViewModel visaNetVendor)
        {
            this.mInstalledVisaNets.Add(visaNetVendor);
            // The .NET vendors report to the same ReceiveWeakEvent as the C vendors.
            PropertyChangedEventManager.AddListener(visaNetVendor, this, "IsEnable");
        }

        /// <summary>
        /// the call event when the propertychange.
        /// </summary>
        /// <param name="sender">the sender.</param>
        /// <param name="e">the event.</param>
        private void OnVisaVendorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Performs the same rebuild as ReceiveWeakEvent, limited to IsEnable changes.
            if (e.PropertyName == "IsEnable")
            {
                this.UpdateEnabledVisaNets();
                this.UpdateEnabledVisas();
            }
        }

        /// <summary>
        /// Receives the weak event.
        /// </summary>
        /// <param name="managerType">Type of the manager.</param>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        /// <returns>
        /// return receives the weak event.
        /// </returns>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            // Any notification from this manager rebuilds both enabled lists, the .NET list first
            // and then the C list, because the sender is not checked. Returning true tells the
            // weak event manager the event was handled; other manager types get false.
            if (managerType == typeof(PropertyChangedEventManager))
            {
                this.UpdateEnabledVisaNets();
                this.UpdateEnabledVisas();
                return true;
            }

            return false;
        }

        #endregion

        #region IVisaSettingSource implement
        /// <summary>
        /// raises the EnabledVisaChanged event.
        /// </summary>
        private void OnEnabledVisaChanged()
        {
            // The field is copied to a local before the null check, so a concurrent unsubscribe
            // between the check and the call cannot leave a null delegate to invoke.
            EventHandler<EventArgs> handler = this.mEnabledVisaChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// raises the EnabledVisaNetChanged event.
        /// </summary>
        private void OnEnabledVisaNetChanged()
        {
            EventHandler<EventArgs> handler = this.mEnabledVisaNetChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// raises the OnPreferredVisaChanged event.
        /// </summary>
        private void OnPreferredVisaChanged()
        {
            EventHandler<EventArgs> handler = this.mPreferredVisaChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// raises the OnPreferredVisaNetChanged event.
        /// </summary>
        private void OnPreferredVisaNetChanged()
        {
            EventHandler<EventArgs> handler = this.mPreferredVisaNetChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Navigation

        /// <summary>
        /// Navigates to the specified setting.
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        private void NavigateToSetting(SettingViewModel viewModel)
        {
            // Nothing happens without a setting or a region manager.
            if (viewModel == null || this.mRegionManager == null)
            {
                return;
            }

            // The query carries the view-model type name, read back in OnNavigatedTo, and the
            // setting name, matched in IsNavigationTarget.
            UriQuery query = new UriQuery();
            query.Add(Destination_Parameter, viewModel.GetType().Name);
            query.Add(ModelName_Parameter, viewModel.Name);

            // The view type comes from mViewTypes, and the URI is that type's full name followed
            // by the query string. For a setting named X this is the interface view's full name
            // plus ?Destination=Visa64BitInterfaceSettingViewModel&ModelName=X. The navigation
            // result is ignored.
            var viewType = this.mViewTypes[viewModel.GetType().Name];
            Uri uri = new Uri(string.Format("{0}{1}", viewType.FullName, query), UriKind.Relative);
            this.mRegionManager.RequestNavigate("Conflict_Manager_Detail_Region", uri, (result) => { });
        }

        /// <summary>
        /// Shows the navigate message.
        /// </summary>
        private void ShowNavigateMessage()
        {
            // Writes the base class's accept/cancel text to the current setting; callers reach
            // this only with a non-null mSelectedSetting.
            var message = this.FormatAcceptCancelMessage();
            this.mSelectedSetting.NotificationText = message;
        }

        /// <summary>
        /// Determines whether [can navigate].
        /// </summary>
        /// <returns>
        /// returns a value indicating true if we can navigate
        /// </returns>
        public override bool CanNavigate()
        {
            // Navigation away is refused while the selected setting has unsaved edits; otherwise
            // the base class decides.
            if (this.SelectedSetting != null)
            {
                if (this.SelectedSetting.IsDirty())
                {
                    return false;
                }
            }

            return base.CanNavigate();
        }

        /// <summary>
        /// Show navigation message, if you want
        /// </summary>
        /// <param name="message">message</param>
        public override void ShowNavigationMessage(string message)
        {
            // The message is shown on the selected setting; with no selection it is dropped.
            if (this.mSelectedSetting != null)
            {
                this.mSelectedSetting.NotificationText = message;
            }
        }
      
        #endregion

        /// <summary>
        /// Determines whether this instance is the navigation target.
        /// </summary>
        public override bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // With no selection this instance accepts any request. Otherwise it is reused only
            // when the ModelName parameter equals the selected setting's name, so a request for X
            // is handled here only while X is selected.
            if (this.SelectedSetting == null)
            {
                return true;
            }

            string name = navigationContext.Parameters[ModelName_Parameter];
            return name == this.SelectedSetting.Name;
        }

        /// <summary>
        /// Invoked each time the view is navigated to.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The Destination parameter picks the view type, and an unknown name throws from the
            // dictionary indexer. Only a view already in the region is used: it is bound to
            // SelectedSetting and activated. If no view of that type is there, the method returns
            // without binding.
            string viewName = navigationContext.Parameters[Destination_Parameter];
            Type viewType = this.mViewTypes[viewName];
            var region = this.mRegionManager.Regions["Conflict_Manager_Detail_Region"];
            FrameworkElement view = region.Views.FirstOrDefault(x => x.GetType() == viewType) as FrameworkElement;
            if (view == null)
            {
                return;
            }

            view.DataContext = this.SelectedSetting;
            this.mRegionManager.Regions["Conflict_Manager_Detail_Region"].Activate(view);
        }
   
        /// <summary>
        /// Confirms the navigation request.
        /// </summary>
        public override void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback)
        {
            // With a selection and no load in progress, navigation continues only when the setting
            // is not dirty; a dirty setting gets the accept/cancel notice after the callback is
            // told false. Otherwise any visible notification is hidden and navigation continues.
            if (this.SelectedSetting != null && !this.mIsLoading)
            {
                bool duplicate = !this.SelectedSetting.IsDirty();
                continuationCallback(duplicate);
                if (!duplicate)
                {
                    this.ShowNavigateMessage();
                }
            }
            else
            {
                if (this.NotificationVisibility)
                {
                    this.HideNotification();
                }

                continuationCallback(true);
            }
        }

        /// <summary>
        /// Returns the help link associated with specific property.
        /// </summary>
        public string GetHelpLink()
        {
            // The same relative help-topic path is returned every time.
            return @"Contextual_Topics\Visa64ConflictManager.htm";
        }
    }
}
