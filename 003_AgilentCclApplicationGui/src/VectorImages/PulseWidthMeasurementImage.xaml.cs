/*
 * Code-behind for the pulse-width XAML image, built on WaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class PulseWidthMeasurementImage : WaveformMeasurementVectorImageBase
    {
        public PulseWidthMeasurementImage()
        {
            // Loads the XAML markup paired with this class.
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
