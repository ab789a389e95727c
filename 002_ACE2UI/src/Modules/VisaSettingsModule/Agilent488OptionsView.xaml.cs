/*
 * Hosts a settings page: the constructor builds its own view model from the container and region
 * manager and sets it as DataContext before InitializeComponent, so bindings resolve against it.
 */
using ACE2_UI.Infrastructure;
using System.Windows.Controls;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Regions;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    public partial class Agilent488OptionsView : UserControl
    {
        Agilent488OptionsViewModel _vm;

        public Agilent488OptionsView(IUnityContainer container, IRegionManager regionManager) {
            _vm = new Agilent488OptionsViewModel(container, regionManager);
            DataContext = _vm;
            InitializeComponent();
            this.Loaded += (s, e) => _vm.ViewLoaded();
        }
    }
}
