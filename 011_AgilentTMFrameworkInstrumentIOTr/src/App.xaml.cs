/*
 * Starts the I/O monitor through its MEF bootstrapper, which shows IOMonitorWindow.
 */
using System.Windows;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
  public partial class App : Application
  {
    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);
      new Bootstrapper().Run();
    }
  }
}
