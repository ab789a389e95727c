/*
 * Code-behind for the skew XAML image, derived from DualWaveformMeasurementVectorImageBase.
 */
namespace Agilent.Ccl.Application.Gui.VectorImages
{
    #region Using Directives

    #endregion

    public partial class SkewMeasurementImage : DualWaveformMeasurementVectorImageBase
    {
        public SkewMeasurementImage()
            : base()
        {
            // InitializeComponent loads the paired XAML markup.
            this.InitializeComponent();
            this.DataContext = this;
        }
    }
}
