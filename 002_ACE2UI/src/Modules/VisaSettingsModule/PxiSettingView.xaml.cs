/*
 * Creates the PXI settings view. Unlike the other views here, it loads the markup first, then
 * builds its PxiSettingViewModel from the container and region manager and sets it as the data
 * context.
 */
namespace ACE2_UI.Modules.VisaSettingsModule
{
  using Microsoft.Practices.Prism.Regions;
  using Microsoft.Practices.Unity;
  using System.Windows.Controls;

  /// <summary>View for the PXI settings.</summary>
  public partial class PxiSettingView : UserControl
  {
    PxiSettingViewModel mViewModel;

    /// <summary>
    /// Creates a new view.
    /// </summary>
    /// <param name="container">the unity container to provide services</param>
    /// <param name="regionManager">the region manager</param>
    public PxiSettingView(IUnityContainer container, IRegionManager regionManager)
    {
      this.InitializeComponent();
      this.mViewModel = new PxiSettingViewModel(container, regionManager);
      this.DataContext = this.mViewModel;
    }
  }
}
