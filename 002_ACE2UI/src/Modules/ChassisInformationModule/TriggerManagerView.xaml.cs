/*
 * View for the trigger manager screen; it builds its own view model and makes it the DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Unity;
using ACE2_UI.Model;
using ACE2_UI.Utilities;
using CA = AgtKfLib.CustomAgent;

namespace ACE2_UI.Modules.ChassisInformationModule
{
  public partial class TriggerManagerView : ChassisBaseView
  {   
    public TriggerManagerView(IUnityContainer container, UiModel model) : base(model, container)
    {
      _vm = new TriggerManagerViewModel(model, container);
      DataContext = _vm;
      InitializeComponent();
    }

    /// <summary>
    /// Passes nulls to the base and leaves DataContext unset, so the bindings have no view model to
    /// read.
    /// </summary>
    public TriggerManagerView() : base(null, null)
    {
      InitializeComponent();
    }
  }
}
