using System.Windows.Controls;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    /// <summary>
    /// Detail page of one interface's conflict-manager setting; its DataContext is that setting, assigned on navigation.
    /// </summary>
    public partial class Visa64BitInterfaceSettingView : UserControl
    {
        public Visa64BitInterfaceSettingView()
        {
            InitializeComponent();
        }
    }
}
