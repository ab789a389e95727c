/*
 * WPF user control code-behind whose constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ACE2_UI.Modules.VisaSettingsModule
{
  public partial class VisaOpenReportView : UserControl
  {
    public VisaOpenReportView()
    {
      InitializeComponent();
    }
  }
}
