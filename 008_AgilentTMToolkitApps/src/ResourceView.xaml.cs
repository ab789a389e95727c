/*
 * Code-behind for the address dialog; the caller sets its data context and owner before showing it
 * modally.
 */
using Agilent.Ccl.Wsl.UI;
using System.Windows;
using System.Windows.Controls;

namespace Agilent.TMToolkit.Apps {
    /// <summary>
    /// Interaction logic for ResourceView.xaml
    /// </summary>
    public partial class ResourceView : AcclDialog {
        public ResourceView() {
            InitializeComponent();
        }
    }
}
