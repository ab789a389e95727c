using ACE2_UI.Services;
using System.Windows.Controls;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.ModulesUiAgents
{
    /// <summary>The edit form of a GPIB (NI-488) interface.</summary>
    public partial class GpibNiEditInterfaceView : UserControl
    {
        GpibNiEditInterfaceViewModel _vm;

        public GpibNiEditInterfaceView(IUnityContainer container, Ace2ApiServiceModule api, ILoggerFacade log, IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _vm = new GpibNiEditInterfaceViewModel(container, api, log, eventAggregator);
            this.DataContext = _vm;
        }
    }
}
