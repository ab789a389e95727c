/*
 * Declares a window built from XAML markup and exported through MEF under its own concrete type,
 * so a composition container can create and supply it.
 */
namespace Agilent.TMFramework.InstrumentIO.Tracing
{
  using System.ComponentModel.Composition;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Threading;
  using Agilent.Ccl.Wsl.Presentation.Behaviors;
  using Agilent.Ccl.Wsl.UI;
  using Microsoft.Practices.Prism.MefExtensions.Modularity;
  using Microsoft.Practices.Prism.Regions;

  [Export(typeof(IOMonitorWindow))]
  public partial class IOMonitorWindow : AcclMainWindow
  {
    public IOMonitorWindow()
    {
      // Loads the paired XAML markup; until it runs, the named elements declared there stay null.
      this.InitializeComponent();
    }
  }
}
