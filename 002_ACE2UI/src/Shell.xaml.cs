using System.Windows;
using Microsoft.Practices.Unity;

namespace ACE2_UI
{
    /// <summary>The main window: the regions the modules fill, a Back and a Rescan button, the status bar.</summary>
    public partial class Shell : Window
    {
        public Shell(IUnityContainer container)
        {
            InitializeComponent();
            DataContext = container.Resolve<ShellViewModel>();
        }
    }
}
