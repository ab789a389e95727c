/*
 * Code-behind for the dialog shown while a startup connection is tried; it makes the main window
 * its owner so it stays above that window.
 */
using Agilent.Ccl.Wsl.UI;
using System.Windows;
using System.Windows.Controls;

namespace Agilent.TMToolkit.Apps {
    /// <summary>
    /// Interaction logic for ConnectingView.xaml
    /// </summary>
    public partial class ConnectingView : AcclDialog {
        public ConnectingView() {
            InitializeComponent();
            
            Owner = Application.Current.MainWindow;
        }
    }
}
