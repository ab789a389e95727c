using System.Windows.Controls;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    /// <summary>The settings editor page of the content region; its view model holds the option pages.</summary>
    public partial class VisaSettingsView : UserControl
    {
        public VisaSettingsView(IUnityContainer container)
        {
            DataContext = new VisaSettingsViewModel(container);
            InitializeComponent();
        }
    }
}
