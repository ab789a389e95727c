namespace Agilent.Ccl.Application.Gui.Dialogs
{
    using System.Diagnostics;
    using System.Windows.Input;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for SplashScreenWindow.xaml
    /// </summary>
    public partial class SplashScreenWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SplashScreenWindow"/> class.
        /// </summary>
        public SplashScreenWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles the TextChanged event of the StatusWindow control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.TextChangedEventArgs"/> instance containing the event data.</param>
        private void StatusWindow_TextChanged(object sender, TextChangedEventArgs e)
        {
            StatusWindow.ScrollToEnd();
        }

        [Conditional("DEBUG")]
        private void DisplayDebugGridLines()
        {
        }

        /// <summary>
        /// Handles the MouseLeftButtonDown event of the Agilent link.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
        private void AgilentName_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
        {
        }
    }
}
