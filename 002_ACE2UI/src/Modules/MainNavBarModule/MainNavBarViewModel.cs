/*
 * Drives the main navigation bar. Each button or instrument choice calls NavigateToSelf, which
 * navigates NavBarRegion to this bar with the choice in the query and records that step in the
 * global navigation journal. The resulting OnNavigatedTo reads the query back and navigates the
 * matching region: ContentRegion for chassis and instruments, ViewsBarRegion for the manual
 * configuration and VISA settings bars. The instrument list is rebuilt from the model whenever an
 * instrument is added or removed, keeping the selection by id. Favourite settings travel both
 * ways, and _updatingFavorite keeps server updates from being sent back to the server.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ACE2_UI.Infrastructure;
using ACE2_UI.Infrastructure.Model;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Model;
using ACE2_UI.Modules.ChassisModule;
using ACE2_UI.Modules.InstrumentInformationModule;
using ACE2_UI.Modules.ManualConfigNavBarModule;
using ACE2_UI.Modules.VisaSettingsNavBarModule;
using Agilent.Ccl.Wsl.UI;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.MainNavBarModule
{
    /// <summary>
    /// The main navigation bar (NavBarRegion). Its query names the page: Level1 = Instruments (Item: an instrument
    /// id), Chassis (Item: chassis number, SubItem: an instrument id), ManualConfig or VisaSettings (Level2: its tab,
    /// Item: the entry). Each choice made here navigates the bar to itself, so the choice is kept in the global
    /// navigation journal, and then shows the page in ContentRegion and its side bar in ViewsBarRegion.
    /// </summary>
    public class MainNavBarViewModel : ViewModelBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// These are the values of the Level1 query key; a missing or unknown value is treated as
        /// Instruments.
        /// </summary>
        public const string Instruments = "Instruments";
        public const string Chassis = "Chassis";
        public const string ManualConfig = "ManualConfig";
        public const string VisaSettings = "VisaSettings";

        private readonly IUnityContainer _container;
        private readonly IRegionManager _rm;
        private readonly UiModel _model;
        private InstrumentBindable _selectedInstrument;
        private string _level1 = string.Empty;
        /// <summary>
        /// True while FavoriteUpdated writes server values into the list, so that FavoriteEdited
        /// ignores those changes.
        /// </summary>
        private bool _updatingFavorite;

        public MainNavBarViewModel(IUnityContainer container)
        {
            _container = container;
            _rm = container.Resolve<IRegionManager>();
            _model = container.Resolve<UiModel>();
            InstrumentList = new ObservableCollection<InstrumentBindable>();

            var ea = container.Resolve<IEventAggregator>();
            // Each handler runs on the UI thread and is kept by a strong reference (the third
            // argument). The instrument id is ignored and the whole list is rebuilt.
            ea.GetEvent<ModelInstrumentAddedEvent>().Subscribe(id => RefreshInstruments(), ThreadOption.UIThread, true, null);
            ea.GetEvent<ModelInstrumentRemovedEvent>().Subscribe(id => RefreshInstruments(), ThreadOption.UIThread, true, null);
            ea.GetEvent<InstrumentFavoriteStateUpdatedEvent>().Subscribe(FavoriteUpdated, ThreadOption.UIThread, true, null);

            ShowInstrumentsCommand = new DelegateCommand(() => NavigateToSelf(Instruments, null, null));
            ShowChassisCommand = new DelegateCommand(() => NavigateToSelf(Chassis, null, null));
            ShowManualConfigCommand = new DelegateCommand(() => NavigateToSelf(ManualConfig, null, null));
            ShowVisaSettingsCommand = new DelegateCommand(() => NavigateToSelf(VisaSettings, null, null));
            // Fills the list once at construction, before any event arrives.
            RefreshInstruments();
        }

        public DelegateCommand ShowInstrumentsCommand { get; private set; }
        public DelegateCommand ShowChassisCommand { get; private set; }
        public DelegateCommand ShowManualConfigCommand { get; private set; }
        public DelegateCommand ShowVisaSettingsCommand { get; private set; }

        /// <summary>The instruments of the model, listed when Level1 is Instruments.</summary>
        public ObservableCollection<InstrumentBindable> InstrumentList { get; private set; }

        public bool IsInstrumentsLevel
        {
            get { return _level1 == Instruments; }
        }

        public InstrumentBindable SelectedInstrument
        {
            get { return _selectedInstrument; }
            set
            {
                // Only a change to a non-null instrument navigates; setting null just notifies.
                if (_selectedInstrument != value)
                {
                    _selectedInstrument = value;
                    OnPropertyChanged("SelectedInstrument");
                    if (value != null)
                    {
                        NavigateToSelf(Instruments, value.Id, null);
                    }
                }
            }
        }

        public bool KeepAlive
        {
            // Keeps this instance alive in NavBarRegion, so the list and the selection survive
            // navigation.
            get { return true; }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            UriQuery parameters = navigationContext.Parameters;
            string item = parameters["Item"];
            // A missing Level1 means Instruments.
            _level1 = parameters["Level1"] ?? Instruments;
            OnPropertyChanged("IsInstrumentsLevel");

            switch (_level1)
            {
                case Chassis:
                    var chassisQuery = new UriQuery();
                    // Item and SubItem are passed on only when present. For example,
                    // Level1=Chassis&Item=2 leads to the chassis page with ?Item=2.
                    if (!string.IsNullOrEmpty(item)) chassisQuery.Add("Item", item);
                    if (!string.IsNullOrEmpty(parameters["SubItem"])) chassisQuery.Add("SubItem", parameters["SubItem"]);
                    _rm.RequestNavigate("ContentRegion", new Uri(typeof(ChassisView).FullName + chassisQuery, UriKind.Relative));
                    break;

                case ManualConfig:
                    // Only the side bar is navigated here; a form appears in ContentRegion when
                    // one of that bar's entries is chosen.
                    _rm.RequestNavigate("ViewsBarRegion", new Uri(typeof(ManualConfigNavBarView).FullName, UriKind.Relative));
                    break;

                case VisaSettings:
                    var settingsQuery = new UriQuery();
                    // The tab key is always added, empty when absent, so the settings bar always
                    // receives it.
                    settingsQuery.Add(VisaSettingsNavBarViewModel.SettingsTarget_Selection, parameters[VisaSettingsNavBarViewModel.SettingsTarget_Selection] ?? string.Empty);
                    if (!string.IsNullOrEmpty(item)) settingsQuery.Add("Item", item);
                    _rm.RequestNavigate("ViewsBarRegion", new Uri(typeof(VisaSettingsNavBarView).FullName + settingsQuery, UriKind.Relative));
                    break;

                default:
                    // Unknown values fall back to Instruments and notify again, because _level1
                    // has changed. Without an Item, the content region is left as it is.
                    _level1 = Instruments;
                    OnPropertyChanged("IsInstrumentsLevel");
                    if (!string.IsNullOrEmpty(item))
                    {
                        var instrumentQuery = new UriQuery();
                        instrumentQuery.Add("Item", item);
                        _rm.RequestNavigate("ContentRegion", new Uri(typeof(InstrumentInformationModuleView).FullName + instrumentQuery, UriKind.Relative));
                    }
                    break;
            }
        }

        /// <summary>Navigates the bar to itself with the choice, and records the step in the journal.</summary>
        public void NavigateToSelf(string level1, string item, string level2)
        {
            // The key order is Level1, tab, Item. For example, (VisaSettings, "a", "b") gives the
            // bar's type name followed by "?Level1=VisaSettings&" + the tab key + "=b&Item=a".
            var query = new UriQuery();
            query.Add("Level1", level1);
            if (!string.IsNullOrEmpty(level2)) query.Add(VisaSettingsNavBarViewModel.SettingsTarget_Selection, level2);
            if (!string.IsNullOrEmpty(item)) query.Add("Item", item);
            var uri = new Uri(typeof(MainNavBarView).FullName + query, UriKind.Relative);
            _rm.RequestNavigate("NavBarRegion", uri);
            // The journal record holds the same region and uri that were just navigated.
            _container.Resolve<IGlobalNavigationJournal>().RecordNavigation(new NavigationRecord("NavBarRegion", uri));
        }

        private void RefreshInstruments()
        {
            // The selected id is remembered because the list items are replaced by new objects.
            string selected = _selectedInstrument == null ? null : _selectedInstrument.Id;
            InstrumentList.Clear();
            // Instruments are listed in order of model.
            foreach (Instrument instrument in _model.Instruments.OrderBy(i => i.Model))
            {
                var item = new InstrumentBindable(instrument);
                // Each new item is watched so that a user edit of its favourite box reaches the
                // server.
                item.PropertyChanged += FavoriteEdited;
                InstrumentList.Add(item);
            }
            // The selection is restored by id through the field, not the property, so a rebuild
            // never triggers navigation. If the instrument is gone, the selection becomes null.
            _selectedInstrument = InstrumentList.FirstOrDefault(i => i.Id == selected);
            OnPropertyChanged("SelectedInstrument");
        }

        /// <summary>The user changed an instrument's favourite check box: the server is told.</summary>
        private void FavoriteEdited(object sender, PropertyChangedEventArgs e)
        {
            var item = (InstrumentBindable)sender;
            // Only changes to DisplayedFavoriteSetting made outside FavoriteUpdated are sent.
            if (e.PropertyName == "DisplayedFavoriteSetting" && !_updatingFavorite)
            {
                _model.ServerRequest_SetInstrumentFavoriteState(item.Id, item.DisplayedFavoriteSetting);
            }
        }

        /// <summary>The server reports an instrument's favourite setting: the list shows it.</summary>
        private void FavoriteUpdated(InstrumentFavoriteStateSetting setting)
        {
            // The flag is raised around the loop so the PropertyChanged events it causes are not
            // sent back as user edits.
            _updatingFavorite = true;
            // Every listed item with the reported id is updated.
            foreach (InstrumentBindable item in InstrumentList.Where(i => i.Id == setting.InstrumentId))
            {
                item.DisplayedFavoriteSetting = setting.Setting;
            }
            _updatingFavorite = false;
        }
    }
}
