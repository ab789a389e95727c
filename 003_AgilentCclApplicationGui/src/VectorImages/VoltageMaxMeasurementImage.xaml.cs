/*
 * Code-behind for the max-voltage XAML image, built on WaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class VoltageMaxMeasurementImage : WaveformMeasurementVectorImageBase
    {
        public VoltageMaxMeasurementImage()
        {
            this.InitializeComponent();
            // Markup bindings resolve against this control.
            this.DataContext = this;
        }
   }
}
