/*
 * Code-behind for the lower-voltage XAML image, built on WaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class VoltageLowerMeasurementImage : WaveformMeasurementVectorImageBase
    {
        public VoltageLowerMeasurementImage()
        {
            // Loads the XAML markup paired with this class.
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
