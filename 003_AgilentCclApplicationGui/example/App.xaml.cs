using System;
using System.Threading.Tasks;
using System.Windows;

using Agilent.Ccl.Application.Gui;
using Agilent.Ccl.Application.Gui.Dialogs;

namespace CclGuiExample
{
    /// <summary>
    /// Shows the library's splash screen while "loading" in a few steps, then the main window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>The page of the splash screen's link and of the Help button (this machine).</summary>
        internal static readonly Uri HelpUri = new Uri("http://127.0.0.1/");

        private static readonly string[] Steps = { "Reading settings", "Loading trace colours", "Preparing the measurement image" };

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Created first, so it is the application's main window: closing the splash screen does not end the program.
            var window = new ExampleWindow();
            bool cancelled = false;
            using (ISplashScreen splash = new SplashScreenWindow())
            {
                splash.ProductName = "Common controls example";
                splash.ProductId = "CclGuiExample 1.0";
                splash.AdditionalProductInfo = "Splash screen, commands and measurement images of the library.";
                splash.ProductUrl = HelpUri;
                splash.ProductUrlFontColor = AgilentColors.BlueBrush;
                splash.ProductUrlHoverFontColor = AgilentColors.VibrantOrangeBrush;
                splash.CopyrightDate = DateTime.Now.Year.ToString();
                splash.CancelRequested += (sender, args) => cancelled = true;
                splash.ShowSplashScreen();

                for (int i = 0; i < Steps.Length && !cancelled; i++)
                {
                    splash.AppendStatusMessage(Steps[i] + "..." + Environment.NewLine);
                    await Task.Delay(400);
                    splash.ProgressBarPercentage = 100.0 * (i + 1) / Steps.Length;
                }
                splash.SetStatusMessage(cancelled ? "Cancelled." : "Ready.");
                splash.CloseSplashScreen(!cancelled);
                await Task.Delay(600);
            }

            if (cancelled)
                Shutdown();
            else
                window.Show();
        }
    }
}
