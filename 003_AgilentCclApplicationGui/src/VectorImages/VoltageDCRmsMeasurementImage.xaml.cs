/*
 * Code-behind for the DC RMS voltage XAML image, built on WaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class VoltageDCRmsMeasurementImage : WaveformMeasurementVectorImageBase
    {
        public VoltageDCRmsMeasurementImage()
        {
            this.InitializeComponent();
            // Markup bindings resolve against this control.
            this.DataContext = this;
        }
    }
}
