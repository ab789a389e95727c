namespace Agilent.Ccl.Application.Gui.VectorImages
{
    /// <summary>
    /// Interaction logic for DutyCycleMeasurementImage.xaml
    /// </summary>
    public partial class DutyCycleMeasurementImage : WaveformMeasurementVectorImageBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DutyCycleMeasurementImage"/> class.
        /// </summary>
        public DutyCycleMeasurementImage()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
