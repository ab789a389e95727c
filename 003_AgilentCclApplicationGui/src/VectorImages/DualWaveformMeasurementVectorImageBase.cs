namespace Agilent.Ccl.Application.Gui.VectorImages
{
    using System.Windows;
    using System.Windows.Media;
    
    /// <summary>
    /// Base class for parameterized vector image controls that have two waveforms.
    /// </summary>
    public class DualWaveformMeasurementVectorImageBase : WaveformMeasurementVectorImageBase
    {
        /// <summary>
        /// The default secondary waveform <see cref="Color"/>, Cyan from the Emerald UX design.
        /// </summary>
        public static readonly Color DefaultSecondaryWaveformColor = Color.FromArgb(255, 0, 173, 238);

        /// <summary>
        /// <see cref="DependencyProperty"/> for <see cref="SecondaryWaveformBrush"/>.
        /// </summary>
        public static readonly DependencyProperty SecondaryWaveformBrushProperty =
            DependencyProperty.Register(
                "SecondaryWaveformBrush",
                typeof(Brush),
                typeof(DualWaveformMeasurementVectorImageBase),
                new PropertyMetadata(new SolidColorBrush(DefaultSecondaryWaveformColor)));

        /// <summary>
        /// Gets or sets the <see cref="Brush"/> used for the Secondary Waveform part of the element.
        /// </summary>
        public Brush SecondaryWaveformBrush
        {
            get
            {
                return (Brush)GetValue(SecondaryWaveformBrushProperty);
            }

            set
            {
                this.SetValue(SecondaryWaveformBrushProperty, value);
            }
        }

        /// <summary>
        /// Resets any settable colors in all DependencyProperties localy applied to the value
        /// or style defined colors.
        /// </summary>
        public override void ResetColors()
        {
            base.ResetColors();

            this.ClearValue(SecondaryWaveformBrushProperty);
        }
    }
}
