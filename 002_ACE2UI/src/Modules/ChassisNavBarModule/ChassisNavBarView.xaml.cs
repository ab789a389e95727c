using System.Windows.Controls;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.ChassisNavBarModule
{
    /// <summary>The side bar of the chassis page, shown in ViewsBarRegion.</summary>
    public partial class ChassisNavBarView : UserControl
    {
        public ChassisNavBarView(IUnityContainer container)
        {
            InitializeComponent();
            DataContext = new ChassisNavBarViewModel(container);
        }
    }
}
