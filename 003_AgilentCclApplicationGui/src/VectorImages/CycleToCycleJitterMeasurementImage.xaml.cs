namespace Agilent.Ccl.Application.Gui.VectorImages
{
    /// <summary>
    /// Interaction logic for CycleToCycleJitterMeasurementImage.xaml
    /// </summary>
    public partial class CycleToCycleJitterMeasurementImage : WaveformMeasurementVectorImageBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CycleToCycleJitterMeasurementImage"/> class.
        /// </summary>
        public CycleToCycleJitterMeasurementImage()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
