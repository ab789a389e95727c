using ACE2_UI.UI;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    /// <summary>View model of the PXI settings page, which has no settings of its own: all behaviour comes from the base.</summary>
    public class PxiSettingViewModel : CommonUIViewModelBase
    {
        public PxiSettingViewModel(IUnityContainer container, IRegionManager regionManager)
        {
        }
    }
}
