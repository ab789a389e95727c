/*
 * Hosts a settings page: the constructor creates its view model from the container and region
 * manager and sets it as DataContext before InitializeComponent runs the bindings.
 */
using ACE2_UI.Infrastructure;
using System.Windows.Controls;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Regions;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    public partial class AgilentVisaOptionsView : UserControl
    {
        AgilentVisaOptionsViewModel _vm;

        public AgilentVisaOptionsView(IUnityContainer container, IRegionManager regionManager) {
            _vm = new AgilentVisaOptionsViewModel(container, regionManager);
            DataContext = _vm;
            InitializeComponent();
            this.Loaded += (s, e) => _vm.ViewLoaded();
        }
    }
}
