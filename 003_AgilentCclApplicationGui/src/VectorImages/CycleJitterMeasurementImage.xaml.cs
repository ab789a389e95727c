namespace Agilent.Ccl.Application.Gui.VectorImages
{
    /// <summary>
    /// Interaction logic for CycleJitterMeasurementImage.xaml
    /// </summary>
    public partial class CycleJitterMeasurementImage : WaveformMeasurementVectorImageBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CycleJitterMeasurementImage"/> class.
        /// </summary>
        public CycleJitterMeasurementImage()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
