/*
 * Code-behind for the setup-time XAML image, a DualWaveformMeasurementVectorImageBase subclass.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class SetupTimeMeasurementImage : DualWaveformMeasurementVectorImageBase
    {
        public SetupTimeMeasurementImage()
            : base()
        {
            this.InitializeComponent();
            // Markup bindings resolve against this control's own properties.
            this.DataContext = this;
        }
    }
}
