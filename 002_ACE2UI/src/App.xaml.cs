using System.Windows;

namespace ACE2_UI
{
    /// <summary>The program: its start runs the bootstrapper, which shows the shell.</summary>
    public partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            new Bootstrapper().Run();
        }
    }
}
