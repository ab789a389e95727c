/*
 * Code-behind for the time-min XAML image, built on WaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class TimeMinMeasurementImage : WaveformMeasurementVectorImageBase
    {
        public TimeMinMeasurementImage()
        {
            // Loads the XAML markup paired with this class.
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
