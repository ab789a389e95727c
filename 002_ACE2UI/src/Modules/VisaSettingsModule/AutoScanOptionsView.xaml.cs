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
    public partial class AutoScanOptionsView : UserControl
    {
        AutoScanOptionsViewModel mViewModel;

        public AutoScanOptionsView(IUnityContainer container, IRegionManager regionManager) {
            mViewModel = new AutoScanOptionsViewModel(container, regionManager);
            DataContext = mViewModel;
            InitializeComponent();
        }
    }
}
