/*
 * Main application window, exported to MEF so the bootstrapper can resolve it as the shell.
 */
using Agilent.Ccl.Wsl.UI;
using System.ComponentModel.Composition;

namespace Agilent.TMToolkit.Apps {
    [Export(typeof(MainWindow))]
    public partial class MainWindow : AcclMainWindow {
        public MainWindow() {
            InitializeComponent();
        }
    }
}
