namespace Agilent.Ccl.Application.Gui.VectorImages
{
    /// <summary>
    /// Interaction logic for CycleToCyclePulseWidthMeasurementImage.xaml
    /// </summary>
    public partial class CycleToCyclePulseWidthMeasurementImage : WaveformMeasurementVectorImageBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CycleToCyclePulseWidthMeasurementImage"/> class.
        /// </summary>
        public CycleToCyclePulseWidthMeasurementImage()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
