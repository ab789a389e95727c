/*
 * Composes the monitor from this assembly's exports; the exported IOMonitorWindow is the shell.
 */
using System.ComponentModel.Composition.Hosting;
using System.Windows;
using Microsoft.Practices.Prism.MefExtensions;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
  public class Bootstrapper : MefBootstrapper
  {
    protected override void ConfigureAggregateCatalog()
    {
      base.ConfigureAggregateCatalog();
      AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(Bootstrapper).Assembly));
    }

    protected override DependencyObject CreateShell()
    {
      return Container.GetExportedValue<IOMonitorWindow>();
    }

    protected override void InitializeShell()
    {
      base.InitializeShell();
      Application.Current.MainWindow = (Window)Shell;
      Application.Current.MainWindow.Show();
    }
  }
}
