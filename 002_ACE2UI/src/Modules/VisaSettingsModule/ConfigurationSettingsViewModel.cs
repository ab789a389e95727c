/*
 * Stores the container and region manager, but no shown code reads them; all behaviour comes from
 * CommonUIViewModelBase.
 */
using ACE2_UI.Infrastructure;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;
using Agilent.Ccl.Wsl;
using ACE2_UI.UI;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    public class ConfigurationSettingsViewModel : CommonUIViewModelBase
    {
        IUnityContainer _container;
        IRegionManager _rm;

        public ConfigurationSettingsViewModel(IUnityContainer container, IRegionManager regionManager) {
            _container = container;
            _rm = regionManager;
        }
    }
}
