namespace Agilent.Ccl.Application.Gui.VectorImages
{
    /// <summary>
    /// Interaction logic for DeltaTimeMeasurementImage.xaml
    /// </summary>
    public partial class DeltaTimeMeasurementImage : DualWaveformMeasurementVectorImageBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeltaTimeMeasurementImage"/> class.
        /// </summary>
        public DeltaTimeMeasurementImage()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
