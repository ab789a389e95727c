/*
 * Loads the dialog's XAML content on construction and closes the window when its close button's
 * click handler runs.
 */
#pragma warning disable 1591

namespace Agilent.Ccl.Application.Gui.Dialogs
{
    using System.Windows;
    using System.Windows.Threading;


    /// <summary>
    /// The About dialog window.
    /// </summary>
    internal partial class ModuleVersionInfoWindow : DialogWindowBase
    {
        public ModuleVersionInfoWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If the dialog was opened with ShowDialog, Close makes that call return to the caller.
        /// </summary>
        private void _closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
