/*
 * Tests the GUI command classes: a DelegateCommand shown through a CommandViewModel, and a
 * HyperlinkCommandViewModel whose failed launch is reported through Trace.Fail. _raised counts
 * CanExecuteChanged notifications. It starts at zero for each test because xUnit builds a new
 * instance per test.
 */
using System;
using System.Diagnostics;
using Agilent.Ccl.Application.Gui.Commands;
using Agilent.Ccl.Application.Gui.ViewModels;
using Xunit;

namespace InteractiveIo.Tests
{
    // Part 003: the command classes run for a caller.
    public class CommandTests
    {
        private int _raised;

        private void OnCanExecuteChanged(object sender, EventArgs e)
        {
            _raised++;
        }

        [Fact]
        public void DelegateCommandExecutesAndRaisesCanExecuteChangedUntilRemoved()
        {
            string executed = null;
            // The predicate lets only "go" run, which is what the CanExecute asserts rely on.
            var command = new DelegateCommand<string>(p => executed = p, p => p == "go");
            // The tooltip is a single space, and the view model exposes it as null (asserted
            // below).
            var viewModel = new CommandViewModel("Go", " ", command);

            viewModel.Command.CanExecuteChanged += OnCanExecuteChanged;
            // Forcing a collection between subscribing and raising means the count of 1 also shows
            // that the subscription survives garbage collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            command.RaiseCanExecuteChanged();

            Assert.True(viewModel.Command.CanExecute("go"));
            Assert.False(viewModel.Command.CanExecute("stop"));
            viewModel.Command.Execute("go");
            Assert.Equal("go", executed);
            Assert.Null(viewModel.ToolTipText);
            Assert.Equal(1, _raised);

            // After the handler is removed, a second raise must leave the count at 1.
            viewModel.Command.CanExecuteChanged -= OnCanExecuteChanged;
            command.RaiseCanExecuteChanged();
            Assert.Equal(1, _raised);
        }

        [Fact]
        public void HyperlinkCommandNavigatesToItsUriAndTracesAFailedLaunch()
        {
            // No URL handler can start here, so the launch fails and Navigate reports it through
            // tracing, naming the URI it was asked to open, instead of throwing.
            var listener = new FailListener();
            // Trace.Listeners is process-wide, so the listener is removed in the finally block
            // even when an assert fails.
            Trace.Listeners.Add(listener);
            try
            {
                var link = new HyperlinkCommandViewModel("Support", new Uri("http://127.0.0.1:1/support"));

                Assert.True(link.Command.CanExecute(null));
                link.Command.Execute(null);

                // Failures concatenates every Fail message, so a substring check finds this one
                // among any others.
                Assert.Contains("Failed to launch URL http://127.0.0.1:1/support", listener.Failures);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        private sealed class FailListener : TraceListener
        {
            public string Failures = string.Empty;

            /// <summary>
            /// Records Fail messages only. Write and WriteLine are abstract on TraceListener, so
            /// they have to be overridden, and they do nothing here.
            /// </summary>
            public override void Fail(string message)
            {
                Failures += message;
            }

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
            }
        }
    }
}
