/*
 * Builds the display settings view. It creates its own DisplaySettingsViewModel as the data
 * context, registers two skin fragments with the shared skin manager, and only then loads the
 * markup.
 */
namespace ACE2_UI.Modules.VisaSettingsModule 
{
  using Microsoft.Practices.Prism.Regions;
  using Microsoft.Practices.Unity;
  using System.Windows.Controls;

  /// <summary>
  /// View for the display settings.
  /// </summary>
  public partial class DisplaySettingsView : UserControl
  {
    private DisplaySettingsViewModel _vm;

    /// <summary>
    /// Creates a new view.
    /// </summary>
    /// <param name="container">the unity container to provide services</param>
    /// <param name="regionManager">the region manager</param>
    public DisplaySettingsView(IUnityContainer container, IRegionManager regionManager)
    {
      _vm = new DisplaySettingsViewModel(container, regionManager);
      DataContext = _vm;
      
      // Both fragments are added every time this view is constructed. Because this happens before
      // InitializeComponent, they are already registered when the markup loads.
      Agilent.Ccl.Wsl.UI.Managers.SkinManager.Instance.AddSkin(new Agilent.Ccl.Wsl.UI.Resources.Skins.TouchFriendlySampleSkinFragment());
      Agilent.Ccl.Wsl.UI.Managers.SkinManager.Instance.AddSkin(new Agilent.Ccl.Wsl.UI.Resources.Skins.TouchOptimizedSampleSkinFragment());
      InitializeComponent();
    }
  }
}
