/*
 * Contract for a splash screen. Callers set its text and brush properties and call
 * ShowSplashScreen. While loading, they push progress and status text, then call
 * CloseSplashScreen, optionally with a fade. It raises CancelRequested when cancel is asked for,
 * and as an IDisposable it is released by its owner when done.
 */
using System;
using System.Windows.Media;

namespace Agilent.Ccl.Application.Gui.Dialogs
{
    /// <summary>
    /// An interface for splash screens.
    /// </summary>
    public interface ISplashScreen : IDisposable
    {
        Brush AgilentTitleFontColor { get; set; }

        string ProductName { get; set; }
        Brush ProductNameFontColor { get; set; }

        string ProductId { get; set; }
        Brush ProductIdFontColor { get; set; }

        string AdditionalProductInfo { get; set; }
        Brush AdditionalProductInfoFontColor { get; set; }

        /// <summary>
        /// The URL is paired with two brushes, one for its normal text and one for when the pointer
        /// hovers over it.
        /// </summary>
        Uri ProductUrl { get; set; }
        Brush ProductUrlFontColor { get; set; }
        Brush ProductUrlHoverFontColor { get; set; }

        /// <summary>
        /// Closes the splash screen.
        /// </summary>
        void CloseSplashScreen(bool fadeout);

        /// <summary>
        /// Show the splash screen
        /// </summary>
        void ShowSplashScreen();

        /// <summary>
        /// Gets or set the progress bar percentage.
        /// </summary>
        double ProgressBarPercentage { get; set; }

        /// <summary>
        /// Occurs when cancel has been requested.
        /// </summary>
        event EventHandler CancelRequested;

        /// <summary>
        /// Sets the status message.
        /// </summary>
        void SetStatusMessage(string message);

        /// <summary>
        /// Appends to the status message.
        /// </summary>
        void AppendStatusMessage(string message);

        /// <summary>
        /// Gets or sets the copyright date.
        /// </summary>
        string CopyrightDate { get; set; }
    }
}
