/*
 * Hosts a settings page whose view model is built here and set as DataContext before
 * InitializeComponent. A Loaded handler forwards each load to the view model's ViewLoaded.
 */
using ACE2_UI.Utilities;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Regions;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    public partial class ConfigureVisa64BitSettingsView : UserControl
    {
        ConfigureVisa64BitSettingsViewModel mViewModel;

        public ConfigureVisa64BitSettingsView(IUnityContainer container, IRegionManager regionManager) {
            mViewModel = new ConfigureVisa64BitSettingsViewModel(container, regionManager);
            DataContext = mViewModel;

            InitializeComponent();
            // Loaded can fire again whenever the control re-enters the visual tree, so ViewLoaded
            // may run more than once.
            this.Loaded += ViewLoaded;
        }

        private void ViewLoaded(object sender, RoutedEventArgs e) {
            mViewModel.ViewLoaded();
        }
    }
}
