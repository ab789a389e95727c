/*
 * Hosts a settings page: the constructor creates its view model from the container and region
 * manager and sets it as DataContext before InitializeComponent.
 */
using System.Windows.Controls;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Regions;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    public partial class ConfigurationSettingsView : UserControl
    {
        ConfigurationSettingsViewModel _vm;

        public ConfigurationSettingsView(IUnityContainer container, IRegionManager regionManager) {
            _vm = new ConfigurationSettingsViewModel(container, regionManager);
            DataContext = _vm;
            InitializeComponent();
        }
    }
}
