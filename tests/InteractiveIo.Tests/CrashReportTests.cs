/*
 * Checks that the interactive IO exception handler opens an ErrorReporterForm whose text box shows
 * both the exception and the main window's title. The handler type is looked up by name and
 * invoked through reflection with the main view model. Invoke is synchronous, so the Windows Forms
 * timer can only tick while the handler keeps the form up. Each tick searches the open forms,
 * reads the report's text and closes it, which lets the handler return.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Agilent.TMFramework.InternalUtils.WinForms;
using Agilent.TMToolkit.Apps;
using Xunit;

namespace InteractiveIo.Tests
{
    // Part 008: an unhandled exception opens the crash report (Windows Forms; runs under Xvfb).
    public class CrashReportTests
    {
        [Fact]
        public void UnhandledExceptionOpensTheCrashReportWithTheExceptionText()
        {
            // The handler the bootstrapper hooks to AppDomain.UnhandledException, on the main view model.
            var viewModel = new MainViewModel();
            // This title is the second string the report has to contain.
            viewModel.Text = "Interactive IO - TCPIP0::127.0.0.1::5025::SOCKET";
            Type handlerType = typeof(MainViewModel).Assembly.GetType("Agilent.TMToolkit.Apps.InteractiveIOExceptionHandler");
            object handler = Activator.CreateInstance(handlerType, viewModel);
            MethodInfo unhandled = handlerType.GetMethod("UnhandledExceptionHandler");
            Exception error;
            // The exception is thrown and caught so that it carries a stack trace, as a real
            // unhandled exception would.
            try
            {
                throw new InvalidOperationException("instrument went away");
            }
            catch (InvalidOperationException e)
            {
                error = e;
            }

            string shown = null;
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        var report = form as ErrorReporterForm;
                        // The Visible check skips a report form that exists but is not yet shown.
                        if (report != null && report.Visible)
                        {
                            timer.Stop();
                            // Single throws unless the report has exactly one TextBox.
                            shown = report.Controls.OfType<TextBox>().Single().Text;
                            report.Close();
                            return;
                        }
                    }
                };
                timer.Start();
                // The sender is null and isTerminating is true.
                unhandled.Invoke(handler, new object[] { null, new UnhandledExceptionEventArgs(error, true) });
            }

            Assert.Contains("System.InvalidOperationException: instrument went away", shown);
            Assert.Contains("Interactive IO - TCPIP0::127.0.0.1::5025::SOCKET", shown);
        }
    }
}
