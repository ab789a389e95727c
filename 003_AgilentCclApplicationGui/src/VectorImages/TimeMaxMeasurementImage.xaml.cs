/*
 * Code-behind for the time-max XAML image, built on WaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class TimeMaxMeasurementImage : WaveformMeasurementVectorImageBase
    {
        public TimeMaxMeasurementImage()
        {
            this.InitializeComponent();
            // Markup bindings resolve against this control.
            this.DataContext = this;
        }
    }
}
