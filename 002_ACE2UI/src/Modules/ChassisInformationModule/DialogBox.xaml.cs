/*
 * Confirmation window that takes the main window's icon and closes with a true DialogResult when
 * OK is pressed.
 */
using System.Windows;
using ACE2_UI.Utilities;
namespace ACE2_UI.Modules.ChassisInformationModule
{
  public partial class DialogBox : Window
  {
    public DialogBox()
    {
      this.InitializeComponent();
      this.Icon = Application.Current.MainWindow.Icon;
    }

    private void OkClicked(object sender, RoutedEventArgs e)
    {
      this.DialogResult = true;
    }
  }
}
