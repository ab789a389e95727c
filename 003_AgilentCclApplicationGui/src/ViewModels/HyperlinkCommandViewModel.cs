/*
 * Extends the command view model with a target URI and a static helper that opens a URI through
 * the operating system shell. The constructor rejects a null name or URI with
 * ArgumentNullException. Navigate reports launch failures through tracing instead of throwing, so
 * callers never see an exception from it.
 */
namespace Agilent.Ccl.Application.Gui.ViewModels
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Represents a hyperlink command view model.
    /// </summary>
    public partial class HyperlinkCommandViewModel : CommandViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HyperlinkCommandViewModel"/> class.
        /// </summary>
        /// <param name="displayName">
        /// Display name for the command.
        /// </param>
        /// <param name="navigateUri">
        /// The URL to navigate to.
        /// </param>
        public HyperlinkCommandViewModel(string displayName, Uri navigateUri)  
            : this(displayName, null, navigateUri)  
        {
            ValdiateConstructorArguments(displayName, navigateUri);
        }

        private static void ValdiateConstructorArguments(string displayName, Uri navigateUri)
        {
            if (displayName == null)
            {
                throw new ArgumentNullException("displayName");
            }

            if (navigateUri == null)
            {
                throw new ArgumentNullException("navigateUri");
            }
        }

        /// <summary>
        /// Gets the navigate URI.
        /// </summary>
        public Uri NavigateUri { get; protected set; }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any failure to start the process is not worthy of crashing the process.")]
        internal static void Navigate(Uri navigateUri)
        {
            // UseShellExecute lets the shell pick the registered handler for the URI scheme, such
            // as the default browser for http. A null URI throws NullReferenceException inside
            // this block and is caught below.
            try
            {
                // See: http://social.msdn.microsoft.com/Forums/en/wpf/thread/c0eeab29-781a-4e7b-93c2-ed8b2dc61bc6
                var psi = new ProcessStartInfo { UseShellExecute = true, FileName = navigateUri.ToString() };
                using (Process.Start(psi))
                {
                }
            }
            catch (Exception exception)
            {
                string message = string.Format("Failed to launch URL {0} - error: {1}", navigateUri, exception);
                // Trace.Fail sends the message, including the full exception text, to the trace
                // listeners; the default listener can show an assertion dialog.
                Trace.Fail(message);
            }
        }
    }
}
