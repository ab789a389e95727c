/*
 * Code-behind for the voltage-amplitude XAML image, built on WaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class VoltageAmplitudeMeasurementImage : WaveformMeasurementVectorImageBase
    {
        public VoltageAmplitudeMeasurementImage()
        {
            this.InitializeComponent();
            // Markup bindings resolve against this control.
            this.DataContext = this;
        }
    }
}
