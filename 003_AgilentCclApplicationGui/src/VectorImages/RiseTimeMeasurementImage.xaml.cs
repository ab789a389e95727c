/*
 * Code-behind for the rise-time XAML image, built on WaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class RiseTimeMeasurementImage : WaveformMeasurementVectorImageBase
    {
        public RiseTimeMeasurementImage()
        {
            this.InitializeComponent();
            // Markup bindings resolve against this control.
            this.DataContext = this;
        }
    }
}
