/*
 * Code-behind for the time-interval-error XAML image, derived from
 * DualWaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class TimeIntervalErrorDataMeasurementImage : DualWaveformMeasurementVectorImageBase
    {
        public TimeIntervalErrorDataMeasurementImage()
            : base()
        {
            this.InitializeComponent();
            // Makes markup bindings resolve against this instance.
            this.DataContext = this;
        }
    }
}
