using System.Windows.Controls;

namespace ACE2_UI.Modules.VisaSettingsModule
{
    /// <summary>
    /// Detail page of the general conflict-manager setting; its DataContext is the selected setting, which the
    /// conflict-manager view model assigns when it navigates here.
    /// </summary>
    public partial class Visa64BitGeneralSettingView : UserControl
    {
        public Visa64BitGeneralSettingView()
        {
            InitializeComponent();
        }
    }
}
