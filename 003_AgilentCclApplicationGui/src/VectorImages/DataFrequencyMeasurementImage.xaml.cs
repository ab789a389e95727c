namespace Agilent.Ccl.Application.Gui.VectorImages
{
    /// <summary>
    /// Interaction logic for DataFrequencyMeasurementImage.xaml
    /// </summary>
    public partial class DataFrequencyMeasurementImage : WaveformMeasurementVectorImageBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataFrequencyMeasurementImage"/> class.
        /// </summary>
        public DataFrequencyMeasurementImage()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
