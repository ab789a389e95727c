/*
 * Both constructor arguments are ignored and no state is held; all behaviour comes from
 * CommonUIViewModelBase.
 */
using ACE2_UI.Infrastructure;
using Agilent.Tlo.Kf.Comm;
using ACE2_UI.Utilities;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;
using ACE2_UI.UI;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    public class AutoScanOptionsViewModel : CommonUIViewModelBase
    {
        public AutoScanOptionsViewModel(IUnityContainer container, IRegionManager regionManager) {
        }
    }
}
