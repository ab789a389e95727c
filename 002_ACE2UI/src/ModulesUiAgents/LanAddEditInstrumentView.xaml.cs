using ACE2_UI.Model;
using ACE2_UI.Services;
using System.Windows.Controls;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.ModulesUiAgents
{
    /// <summary>The add/edit form of a LAN instrument.</summary>
    public partial class LanAddEditInstrumentView : UserControl
    {
        LanAddEditInstrumentViewModel _vm;

        public LanAddEditInstrumentView(IUnityContainer container, Ace2ApiServiceModule api, ILoggerFacade log, UiModel model, IEventAggregator eventAggregator)
        {
            InitializeComponent();
            _vm = new LanAddEditInstrumentViewModel(container, api, log, model, eventAggregator);
            this.DataContext = _vm;
        }
    }
}
