/*
 * Creates the main navigation bar and binds it to a new MainNavBarViewModel built from the same
 * container.
 */
using System.Windows.Controls;
using Microsoft.Practices.Unity;

namespace ACE2_UI.Modules.MainNavBarModule
{
    /// <summary>The main navigation bar, kept in NavBarRegion.</summary>
    public partial class MainNavBarView : UserControl
    {
        public MainNavBarView(IUnityContainer container)
        {
            InitializeComponent();
            DataContext = new MainNavBarViewModel(container);
        }
    }
}
