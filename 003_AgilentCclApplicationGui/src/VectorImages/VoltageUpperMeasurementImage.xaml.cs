/*
 * Code-behind for a vector image control: the constructor builds the markup-defined visual tree,
 * then makes the control its own data context.
 */
using System.CodeDom.Compiler;

namespace Agilent.Ccl.Application.Gui.VectorImages
{
    /// <summary>
    /// The control for displaying the voltage upper measurement image.
    /// </summary>
    public partial class VoltageUpperMeasurementImage : WaveformMeasurementVectorImageBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VoltageUpperMeasurementImage"/> class.
        /// </summary>
        public VoltageUpperMeasurementImage()
        {
            this.InitializeComponent();
            // Bindings in the markup that have no explicit source therefore resolve against this
            // control's own properties.
            this.DataContext = this; 
        }
    }
}
