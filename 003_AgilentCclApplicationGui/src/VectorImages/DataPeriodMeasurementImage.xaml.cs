namespace Agilent.Ccl.Application.Gui.VectorImages
{
    /// <summary>
    /// Interaction logic for DataPeriodMeasurementImage.xaml
    /// </summary>
    public partial class DataPeriodMeasurementImage : WaveformMeasurementVectorImageBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataPeriodMeasurementImage"/> class.
        /// </summary>
        public DataPeriodMeasurementImage()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
