using System.Windows.Controls;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Modules.StatusBarModule
{
    /// <summary>The status bar at the foot of the shell.</summary>
    public partial class StatusBarView : UserControl
    {
        public StatusBarView(IEventAggregator ea)
        {
            InitializeComponent();
            DataContext = new StatusBarViewModel(ea);
        }
    }
}
