/*
 * Fixed layout sizes for the trigger reservation screens, plus the view that builds its view model
 * and binds to it.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Unity;
using ACE2_UI.Model;
using ACE2_UI.Utilities;
using CA = AgtKfLib.CustomAgent;

namespace ACE2_UI.Modules.ChassisInformationModule
{
  public class ViewConsts
  {
    public const double CellWidth = 40;
    public const double CellHeight = 60;

    public const double BusHeaderHeight = 50;
    public const double SlotHeaderHeight = 30;

    public const double ModelNameRowHeight = 40;
    public const double RoutesWidth = 48;

    public const double RouteIndicatorWidth = 70;
    /// <summary>
    /// Derived from the indicator width so the two sizes stay in step: 70 - 2 = 68.
    /// </summary>
    public const double RouteIndicatorMaskWidth = RouteIndicatorWidth - 2;
  }

  public partial class TriggerReservationsView : ChassisBaseView
  {
    public TriggerReservationsView(IUnityContainer container, UiModel model) : base(model, container)
    {
      // DataContext is set before InitializeComponent, so the XAML's bindings resolve against this
      // view model from the first load.
      _vm = new TriggerReservationsViewModel(model, container);
      DataContext = _vm;
      InitializeComponent();
    }
  }
}
