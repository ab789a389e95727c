using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ACE2_UI.UI;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    /// <summary>One page of the settings editor: its key (the navigation "Item"), title and view.</summary>
    public class VisaSettingsPage
    {
        public VisaSettingsPage(string key, string title, FrameworkElement view)
        {
            Key = key;
            Title = title;
            View = view;
        }

        public string Key { get; private set; }
        public string Title { get; private set; }
        public FrameworkElement View { get; private set; }
    }

    /// <summary>
    /// The settings editor (first tab of the VISA settings bar): the option pages, one of them shown; it counts as
    /// having unsaved edits while any page has.
    /// </summary>
    public class VisaSettingsViewModel : CommonUIViewModelBase
    {
        private VisaSettingsPage _selectedPage;

        public VisaSettingsViewModel(IUnityContainer container)
        {
            Pages = new ObservableCollection<VisaSettingsPage>
            {
                new VisaSettingsPage("VisaOptions", "VISA options", container.Resolve<AgilentVisaOptionsView>()),
                new VisaSettingsPage("Keysight488", "488 options", container.Resolve<Agilent488OptionsView>()),
                new VisaSettingsPage("Pxi", "PXI", container.Resolve<PxiSettingView>()),
                new VisaSettingsPage("AutoScan", "Auto scan", container.Resolve<AutoScanOptionsView>()),
                new VisaSettingsPage("Configuration", "Configuration", container.Resolve<ConfigurationSettingsView>()),
                new VisaSettingsPage("Display", "Display", container.Resolve<DisplaySettingsView>()),
            };
            _selectedPage = Pages[0];
        }

        public ObservableCollection<VisaSettingsPage> Pages { get; private set; }

        public VisaSettingsPage SelectedPage
        {
            get { return _selectedPage; }
            set
            {
                if (_selectedPage != value && value != null)
                {
                    _selectedPage = value;
                    OnPropertyChanged("SelectedPage");
                }
            }
        }

        /// <summary>Shows the page with the key; an unknown or empty key keeps the page shown.</summary>
        public void SelectItem(string item)
        {
            SelectedPage = Pages.FirstOrDefault(p => p.Key == item);
        }

        public override bool IsDirty()
        {
            return Pages.Any(p => { var vm = p.View.DataContext as CommonUIViewModelBase; return vm != null && vm.IsDirty(); });
        }
    }
}
