/*
 * Code-behind for the AC RMS voltage XAML image, built on WaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class VoltageACRmsMeasurementImage : WaveformMeasurementVectorImageBase
    {
        public VoltageACRmsMeasurementImage()
        {
            this.InitializeComponent();
            // Markup bindings resolve against this control.
            this.DataContext = this;
        }
    }
}
