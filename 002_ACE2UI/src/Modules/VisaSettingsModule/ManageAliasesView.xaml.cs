/*
 * Hosts the alias management screen. The constructor builds a ManageAliasesViewModel from the
 * container, model and event aggregator and sets it as the data context before the markup loads.
 * Each change of selection in the alias list replays the animations of the details panel.
 */
namespace ACE2_UI.Modules.VisaSettingsModule 
{
  using Agilent.Ccl.Wsl.UI.Behaviors;
  using ACE2_UI.Model;
  using Microsoft.Practices.Prism.Events;
  using Microsoft.Practices.Unity;
  using System.Windows.Controls;

  /// <summary>
  /// View for the Maps tab.
  /// </summary>
  public partial class ManageAliasesView : UserControl
  {
    ManageAliasesViewModel _mViewModel;
    UiModel _model;

    /// <summary>
    /// Initializes a new instance of the ManageAliasesView class.
    /// </summary>
    /// <param name="container">the dependency injection container</param>
    /// <param name="model">the data model against which to create this view.</param>
    /// <param name="ea">event aggregator</param>
    public ManageAliasesView(IUnityContainer container, UiModel model, IEventAggregator ea)
    {
      this._mViewModel = new ManageAliasesViewModel(container, model, ea);
      this._model = model;

      this.DataContext = this._mViewModel;

      this.InitializeComponent();
    }

    private void AliasesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // This fires on every selection change of the list, so the details panel animates whenever a
      // different alias is shown.
      this.AliasDetailsView.InvokeUIElementAnimationsBehavior();
    }

    private void VisaAddressesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // A new alias's address, or another address than the selected alias maps to, is an edit to accept.
      if (this._mViewModel.IsCreatingNewAlias)
      {
        this._mViewModel.SetDirty();
        return;
      }

      AliasRecord alias = this._model.GetVisaAliasFromName(this._mViewModel.SelectedAlias);
      if (alias != null && alias.Target != this._mViewModel.VisaAddressForSelectedAlias)
      {
        this._mViewModel.AliasMappingUpdated = true;
        this._mViewModel.SetDirty();
      }
    }
  }
}
