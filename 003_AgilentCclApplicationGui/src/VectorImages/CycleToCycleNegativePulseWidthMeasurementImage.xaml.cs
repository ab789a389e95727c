namespace Agilent.Ccl.Application.Gui.VectorImages
{
    /// <summary>
    /// Interaction logic for CycleToCycleNegativePulseWidthMeasurementImage.xaml
    /// </summary>
    public partial class CycleToCycleNegativePulseWidthMeasurementImage : WaveformMeasurementVectorImageBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CycleToCycleNegativePulseWidthMeasurementImage"/> class.
        /// </summary>
        public CycleToCycleNegativePulseWidthMeasurementImage()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
