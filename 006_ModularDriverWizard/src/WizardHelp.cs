using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ModularDriverWizard
{
    /// <summary>Opens a topic of the wizard's help file, which lies next to the program under its name (ModularDriverWizard.chm).</summary>
    public class WizardHelp
    {
        public void ShowHelp(Control parent, string topic)
        {
            string chmFile = Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".chm");
            if (!File.Exists(chmFile))
            {
                MessageBox.Show(chmFile + " help file cannot be found.");
                return;
            }
            Help.ShowHelp(parent, chmFile, HelpNavigator.Topic, topic);
        }
    }
}
