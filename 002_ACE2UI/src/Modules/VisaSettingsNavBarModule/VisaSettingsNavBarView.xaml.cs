using System.Windows.Controls;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.VisaSettingsNavBarModule
{
    /// <summary>The side bar of the VISA settings pages (one instance, kept in ViewsBarRegion).</summary>
    public partial class VisaSettingsNavBarView : UserControl
    {
        public VisaSettingsNavBarView(IUnityContainer container)
        {
            InitializeComponent();
            DataContext = new VisaSettingsNavBarViewModel(container);
        }
    }
}
