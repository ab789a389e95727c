/*
 * Builds a ChassisViewModel from the injected container, model, event aggregator, region manager
 * and navigation journal, and sets it as the control's data context so the XAML bindings resolve
 * against it.
 */
using ACE2_UI.Infrastructure;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Model;
using ACE2_UI.Modules.ChassisInformationModule;
using ACE2_UI.Modules.ChassisNavBarModule;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;
using System.Windows;
using System.Windows.Controls;

namespace ACE2_UI.Modules.ChassisModule
{
    /// <summary>
    /// Interaction logic for ChassisView.xaml
    /// </summary>
    public partial class ChassisView : UserControl
    {
        private ChassisViewModel _vm;        

        public ChassisView(IUnityContainer container,
            UiModel model,
            IEventAggregator ea,
            IRegionManager rm,
            IGlobalNavigationJournal journal
            )
        {
            InitializeComponent();
            // Constructing the view model subscribes it to chassis added and removed events and
            // fills its chassis collection, so that work runs after InitializeComponent.
            _vm = new ChassisViewModel(container, model, ea, rm, journal);
            this.DataContext = _vm;
        }
    }
}
