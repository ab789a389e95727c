/*
 * Code-behind for the preshoot XAML image, built on WaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class PreshootMeasurementImage : WaveformMeasurementVectorImageBase
    {
        public PreshootMeasurementImage()
        {
            this.InitializeComponent();
            // Markup bindings resolve against this control.
            this.DataContext = this;
        }
    }
}
