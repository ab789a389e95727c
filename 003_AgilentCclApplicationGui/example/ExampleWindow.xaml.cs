/*
 * Shows a measurement image with a row of buttons bound to Commands: two commands switch the image
 * between trace colours and its default colours, and a third opens the help page. UseTraceColours
 * is the one path for both switches: it changes the brushes, records the state and makes both
 * commands requery whether they can run.
 */
using System.Collections.Generic;
using System.Windows;

using Agilent.Ccl.Application.Gui;
using Agilent.Ccl.Application.Gui.Commands;
using Agilent.Ccl.Application.Gui.ViewModels;

namespace CclGuiExample
{
    /// <summary>
    /// A measurement image and a row of buttons bound to the library's command view models.
    /// </summary>
    public partial class ExampleWindow : Window
    {
        private readonly DelegateCommand<object> _traceColours;
        private readonly DelegateCommand<object> _defaultColours;
        private bool _usesTraceColours;

        public ExampleWindow()
        {
            InitializeComponent();

            // Both can-execute checks read _usesTraceColours, so exactly one of the two colour
            // commands is enabled at a time.
            _traceColours = new DelegateCommand<object>(p => UseTraceColours(true), p => !_usesTraceColours);
            _defaultColours = new DelegateCommand<object>(p => UseTraceColours(false), p => _usesTraceColours);
            Commands = new List<CommandViewModel>
            {
                new CommandViewModel("Trace colours", "Draws the waveform in trace 1 and the annotations in trace 2", _traceColours),
                new CommandViewModel("Default colours", _defaultColours),
                new HyperlinkCommandViewModel("Help", "Opens " + App.HelpUri, App.HelpUri),
            };
            // Commands raises no change notification, so it is filled before the bindings first
            // read it through this data context.
            DataContext = this;
            // The window starts in trace colours, so at first only "Default colours" is enabled.
            UseTraceColours(true);
        }

        public IList<CommandViewModel> Commands { get; private set; }

        private void UseTraceColours(bool on)
        {
            if (on)
            {
                Measurement.WaveformBrush = TraceColors.Trace1Brush;
                Measurement.AnnotationBrush = TraceColors.Trace2Brush;
            }
            else
            {
                Measurement.ResetColors();
            }
            // The flag is stored before the requery because both can-execute checks read it.
            _usesTraceColours = on;
            _traceColours.RaiseCanExecuteChanged();
            _defaultColours.RaiseCanExecuteChanged();
        }
    }
}
