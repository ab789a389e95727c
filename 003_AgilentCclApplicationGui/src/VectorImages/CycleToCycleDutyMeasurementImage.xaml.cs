namespace Agilent.Ccl.Application.Gui.VectorImages
{
    /// <summary>
    /// Interaction logic for CycleToCycleDutyMeasurementImage.xaml
    /// </summary>
    public partial class CycleToCycleDutyMeasurementImage : WaveformMeasurementVectorImageBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CycleToCycleDutyMeasurementImage"/> class.
        /// </summary>
        public CycleToCycleDutyMeasurementImage()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
