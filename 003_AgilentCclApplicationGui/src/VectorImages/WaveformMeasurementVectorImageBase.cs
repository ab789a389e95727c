namespace Agilent.Ccl.Application.Gui.VectorImages
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Base class for parameterized vector image controls that have a single waveform.
    /// </summary>
    public class WaveformMeasurementVectorImageBase : VectorImageBase
    {
        /// <summary>
        /// The default annotation <see cref="Color"/>, Orange from the Emerald UX design.
        /// </summary>
        public static readonly Color DefaultAnnotationColor = Color.FromArgb(255, 240, 90, 40);

        /// <summary>
        /// The default waveform <see cref="Color"/>, White from the Emerald UX design.
        /// </summary>
        public static readonly Color DefaultWaveformColor = Colors.White;

        /// <summary>
        /// <see cref="DependencyProperty"/> for <see cref="AnnotationBrush"/>.
        /// </summary>
        public static readonly DependencyProperty AnnotationBrushProperty =
            DependencyProperty.Register("AnnotationBrush", typeof(Brush), typeof(WaveformMeasurementVectorImageBase),
            new PropertyMetadata(new SolidColorBrush(DefaultAnnotationColor)));

        /// <summary>
        /// <see cref="DependencyProperty"/> for <see cref="WaveformBrush"/>.
        /// </summary>
        public static readonly DependencyProperty WaveformBrushProperty =
            DependencyProperty.Register("WaveformBrush", typeof(Brush), typeof(WaveformMeasurementVectorImageBase),
            new PropertyMetadata(new SolidColorBrush(DefaultWaveformColor)));

        /// <summary>
        /// Gets or sets the <see cref="Brush"/> used for the annotation parts of the image.
        /// </summary>
        public Brush AnnotationBrush
        {
            get { return (Brush)GetValue(AnnotationBrushProperty); }
            set { this.SetValue(AnnotationBrushProperty, value); }
        }

        /// <summary>
        /// Gets or sets the <see cref="Brush"/> used for the waveform or signal parts of the image.
        /// </summary>
        public Brush WaveformBrush
        {
            get { return (Brush)GetValue(WaveformBrushProperty); }
            set { this.SetValue(WaveformBrushProperty, value); }
        }

        /// <summary>
        /// Resets any settable colors in all DependencyProperties localy applied to the value
        /// or style defined colors.
        /// </summary>
        public override void ResetColors()
        {
            base.ResetColors();

            this.ClearValue(AnnotationBrushProperty);
            this.ClearValue(WaveformBrushProperty);
        }
    }
}
