/*
 * At startup the command-line arguments are handed to a new Bootstrapper, whose Run builds and
 * shows the main window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Agilent.TMToolkit.Apps {
    public partial class App : Application {
        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            new Bootstrapper { Arguments = e.Args }.Run();
        }
    }
}
