/*
 * Hosts the instrument page and passes the Item query value of each navigation to its view model
 * as the instrument id. The view model is set as data context before InitializeComponent, so
 * bindings see it from the start.
 */
using System.Windows.Controls;
using ACE2_UI.Interface_Definitions;
using ACE2_UI.Model;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.InstrumentInformationModule
{
    /// <summary>
    /// The instrument page of the content region; navigating to it with the query Item = an instrument id shows
    /// that instrument.
    /// </summary>
    public partial class InstrumentInformationModuleView : UserControl, INavigationAware
    {
        private readonly InstrumentInformationModuleViewModel _vm;

        public InstrumentInformationModuleView(UiModel model, IUnityContainer container, IAce2ApiServiceModule api)
        {
            _vm = new InstrumentInformationModuleViewModel(model, container, api);
            DataContext = _vm;
            InitializeComponent();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Accepting every navigation lets the region reuse this one instance for any
            // instrument.
            return true;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A missing Item gives an empty id rather than null.
            _vm.Id = navigationContext.Parameters["Item"] ?? string.Empty;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }
    }
}
