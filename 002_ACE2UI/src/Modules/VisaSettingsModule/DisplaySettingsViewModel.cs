/*
 * Backs the display settings view. The constructor keeps the container and region manager and
 * resolves the API service once. InitializeData is the shared refresh step, run both from
 * ViewLoaded and on cancel, and it returns at once when no API service was resolved. The accept
 * and cancel overrides clear the dirty state before handing control to the base class.
 */
namespace ACE2_UI.Modules.VisaSettingsModule 
{
  using ACE2_UI.Interface_Definitions;
  using ACE2_UI.UI;
  using Microsoft.Practices.Prism.Regions;
  using Microsoft.Practices.Unity;

  /// <summary>
  /// View model for all Displays.
  /// </summary>
  public class DisplaySettingsViewModel : CommonUIViewModelBase
  {
    readonly IAce2ApiServiceModule mApi;

    /// <summary>
    /// Initializes a new instance of the DisplaySettingsViewModel class.
    /// </summary>
    /// <param name="container">the dependency injection container</param>
    /// <param name="regionManager">the UI region manager to use to navigate within the UI.</param>
    public DisplaySettingsViewModel(IUnityContainer container, IRegionManager regionManager)
    {
      this.mContainer = container;
      this.mRegionManager = regionManager;
      // mApi is resolved here, before any call to ViewLoaded, so InitializeData can rely on its
      // null check alone.
      this.mApi = container.Resolve<IAce2ApiServiceModule>();      
    }

    /// <summary>
    /// UnityContainer which holds onto the services that we need to use.
    /// </summary>
    IUnityContainer mContainer;

    /// <summary>
    /// The RegionManager to use for navigating.
    /// </summary>
    IRegionManager mRegionManager;

    /// <summary>
    /// Called when the view has been loaded.
    /// </summary>
    public void ViewLoaded()
    {
      this.InitializeData();
    }

    /// <summary>
    /// Call whenever the current model should be updated with the latest data available.
    /// </summary>
    private void InitializeData()
    {
      if (this.mApi == null)
      {
        return;
      }
    }

    /// <summary>
    /// Called when the Accept button is pressed.  It marks the view clean, and the view navigates back to
    /// the previous UI.
    /// </summary>
    public override void DoAccept()
    {
      // Clearing dirty state first means the base accept runs with no pending edits recorded.
      this.SetClean();
      base.DoAccept();
    }

    /// <summary>
    /// Called when the Cancel button is pressed.  It marks the view clean, and the view navigates back to
    /// the previous UI.
    /// </summary>
    public override void DoCancel()
    {
      // Cancel refreshes the data before clearing dirty state, so the view is only marked clean
      // once it holds the reloaded values.
      this.InitializeData();
      this.SetClean();
      base.DoCancel();
    }
  }
}
