/*
 * Turns unhandled exceptions into an error report form that the user sees modally. Both entry
 * points end in HandleException, which builds the report from the exception and from the main view
 * model's current Text, so the report records the connection state shown at that moment.
 */
using System;
using System.Threading;
using Agilent.TMFramework.InternalUtils.WinForms;

namespace Agilent.TMToolkit.Apps {
    internal class InteractiveIOExceptionHandler {
        private MainViewModel mViewModel;

        public InteractiveIOExceptionHandler(MainViewModel viewModel) {
            mViewModel = viewModel;
        }

        public void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e) {
            // A ThreadAbortException is reported only when it is ending the process; any other
            // thread abort is ignored.
            if (e.IsTerminating || !(e.ExceptionObject is ThreadAbortException)) {
#pragma warning disable 1717
                HandleException((Exception)e.ExceptionObject);
#pragma warning restore 1717
            }
        }

        public void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs e) {
            HandleException(e.Exception);
        }

        private void HandleException(Exception ex) {
            ErrorReporter reporter = new ErrorReporter("Toolkit:TMToolkit_ErrorReport@cylalio.example", mViewModel.Text, ex);
            ErrorReporterForm reporterForm = new ErrorReporterForm(reporter);
            reporterForm.ShowDialog();
        }
    }
}
