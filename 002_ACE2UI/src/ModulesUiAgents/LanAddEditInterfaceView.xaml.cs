/*
 * Code-behind for the LAN interface dialog: creates its LanAddEditInterfaceViewModel from the
 * injected services and sets it as DataContext for the XAML bindings.
 */
using ACE2_UI.Services;
using System.Windows.Controls;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.ModulesUiAgents
{
    public partial class LanAddEditInterfaceView : UserControl
    {
        LanAddEditInterfaceViewModel _vm;

        public LanAddEditInterfaceView(IUnityContainer container, Ace2ApiServiceModule api, ILoggerFacade log, IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _vm = new LanAddEditInterfaceViewModel(container, api, log, eventAggregator);

            this.DataContext = _vm;
        }
    }
}
