namespace Agilent.Ccl.Application.Gui.Dialogs
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Navigation;
    using Agilent.Ccl.Application.Gui.ViewModels;

    /// <summary>
    /// Interaction logic for SplashScreenWindow.xaml
    /// </summary>
    public partial class SplashScreenWindow : ISplashScreen
    {
        private static readonly Duration FadeOutDuration = new Duration(TimeSpan.FromMilliseconds(500));

        private Brush _productUrlFontColor;
        private Brush _productUrlHoverFontColor;
        private string _copyrightDate;
        private bool _closed;

        /// <summary>
        /// Initializes a new instance of the <see cref="SplashScreenWindow"/> class.
        /// </summary>
        public SplashScreenWindow()
        {
            InitializeComponent();

            // The window has no frame, so it can be layered: the fade-out lowers its opacity.
            this.AllowsTransparency = true;
            this.CancelButton.Click += this.CancelButton_Click;
            this.ProductURL.RequestNavigate += this.ProductURL_RequestNavigate;
            this.ProductURL.MouseEnter += (sender, e) => this.SetUrlForeground(this._productUrlHoverFontColor);
            this.ProductURL.MouseLeave += (sender, e) => this.SetUrlForeground(this._productUrlFontColor);
            this.Closed += (sender, e) => this._closed = true;
        }

        /// <summary>
        /// Occurs when the Cancel button is clicked.
        /// </summary>
        public event EventHandler CancelRequested;

        public Brush AgilentTitleFontColor
        {
            get { return this.AgilentName.Foreground; }
            set { this.AgilentName.Foreground = value; }
        }

        // ProductName and AdditionalProductInfo are also the names of their text blocks, so these
        // two members are reached through the interface.
        string ISplashScreen.ProductName
        {
            get { return this.ProductName.Text; }
            set { this.ProductName.Text = value; }
        }

        public Brush ProductNameFontColor
        {
            get { return this.ProductName.Foreground; }
            set { this.ProductName.Foreground = value; }
        }

        public string ProductId
        {
            get { return this.ProductID.Text; }
            set { this.ProductID.Text = value; }
        }

        public Brush ProductIdFontColor
        {
            get { return this.ProductID.Foreground; }
            set { this.ProductID.Foreground = value; }
        }

        string ISplashScreen.AdditionalProductInfo
        {
            get { return this.AdditionalProductInfo.Text; }
            set { this.AdditionalProductInfo.Text = value; }
        }

        public Brush AdditionalProductInfoFontColor
        {
            get { return this.AdditionalProductInfo.Foreground; }
            set { this.AdditionalProductInfo.Foreground = value; }
        }

        /// <summary>
        /// Gets or sets the URL of the hyperlink, which also shows it as its text.
        /// </summary>
        public Uri ProductUrl
        {
            get
            {
                return this.ProductURL.NavigateUri;
            }

            set
            {
                this.ProductURL.NavigateUri = value;
                this.ProductURL.Inlines.Clear();
                if (value != null)
                {
                    this.ProductURL.Inlines.Add(new Run(value.ToString()));
                }
            }
        }

        public Brush ProductUrlFontColor
        {
            get
            {
                return this._productUrlFontColor;
            }

            set
            {
                this._productUrlFontColor = value;
                if (!this.ProductURL.IsMouseOver)
                {
                    this.SetUrlForeground(value);
                }
            }
        }

        public Brush ProductUrlHoverFontColor
        {
            get
            {
                return this._productUrlHoverFontColor;
            }

            set
            {
                this._productUrlHoverFontColor = value;
                if (this.ProductURL.IsMouseOver)
                {
                    this.SetUrlForeground(value);
                }
            }
        }

        public double ProgressBarPercentage
        {
            get { return this.SplashProgressBar.Value; }
            set { this.SplashProgressBar.Value = value; }
        }

        /// <summary>
        /// Gets or sets the copyright date, shown as the tooltip of the company name.
        /// </summary>
        public string CopyrightDate
        {
            get
            {
                return this._copyrightDate;
            }

            set
            {
                this._copyrightDate = value;
                this.AgilentName.ToolTip = value == null ? null : "Copyright \u00A9 " + value;
            }
        }

        public void ShowSplashScreen()
        {
            this.Show();
        }

        public void CloseSplashScreen(bool fadeout)
        {
            if (!fadeout)
            {
                this.CloseOnce();
                return;
            }

            var fade = new DoubleAnimation(0.0, FadeOutDuration);
            fade.Completed += (sender, e) => this.CloseOnce();
            this.BeginAnimation(OpacityProperty, fade);
        }

        public void SetStatusMessage(string message)
        {
            this.StatusWindow.Text = message;
        }

        public void AppendStatusMessage(string message)
        {
            this.StatusWindow.AppendText(message);
        }

        /// <summary>
        /// Closes the window if it is still open.
        /// </summary>
        public void Dispose()
        {
            this.CloseOnce();
        }

        private void CloseOnce()
        {
            if (!this._closed)
            {
                this.Close();
            }
        }

        private void SetUrlForeground(Brush brush)
        {
            if (brush == null)
            {
                this.ProductURL.ClearValue(TextElement.ForegroundProperty);
            }
            else
            {
                this.ProductURL.Foreground = brush;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var handler = this.CancelRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void ProductURL_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            HyperlinkCommandViewModel.Navigate(e.Uri);
            e.Handled = true;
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
            // The company name opens the same URL as the hyperlink.
            if (this.ProductURL.NavigateUri != null)
            {
                HyperlinkCommandViewModel.Navigate(this.ProductURL.NavigateUri);
            }
        }
    }
}
