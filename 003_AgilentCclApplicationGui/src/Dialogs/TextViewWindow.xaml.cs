namespace Agilent.Ccl.Application.Gui.Dialogs
{
    using System.Windows;

    /// <summary>
    /// That interaction logic for TextViewWindow.xaml.
    /// </summary>
    internal partial class TextViewWindow : DialogWindowBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TextViewWindow"/> class.
        /// </summary>
        public TextViewWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Handles the <see cref="E:Click"/> event of the <see cref="_closeButton"/> element.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void _closeButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
