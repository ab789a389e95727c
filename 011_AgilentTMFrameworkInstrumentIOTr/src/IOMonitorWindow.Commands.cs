/*
 * What the monitor window's menus and toolbar do. Once the markup has loaded, the window shows the
 * messages the monitoring API samples (and logs each one), and it stops monitoring when closed.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Agilent.Ccl.Wsl.UI;
using Agilent.Ccl.Wsl.UI.Dialogs;
using Microsoft.Win32;

namespace Agilent.TMFramework.InstrumentIO.Tracing
{
  public partial class IOMonitorWindow
  {
    private const string AppName = "IO Monitor";
    private readonly ObservableCollection<SimpleMessage> mMessages = new ObservableCollection<SimpleMessage>();
    private readonly MessageLog mLog = new MessageLog(MessageLog.DefaultPath);
    private readonly TextBlock mStatus = new TextBlock();

    protected override void OnInitialized(EventArgs e)
    {
      base.OnInitialized(e);
      Title = AppName;
      content.Content = new DataGrid { ItemsSource = mMessages, IsReadOnly = true };
      statusBar.Items.Add(mStatus);

      mnuOpenLogFile.Click += (s, a) => OpenLogFile();
      btnOpenMessageFile.Click += (s, a) => OpenLogFile();
      mnuPrint.Click += (s, a) => Print();
      btnPrint.Click += (s, a) => Print();
      mnuClear.Click += (s, a) => mMessages.Clear();
      btnClearMessages.Click += (s, a) => mMessages.Clear();
      mnuOptions.Click += (s, a) => ShowOptions();
      btnOptions.Click += (s, a) => ShowOptions();
      mnuExit.Click += (s, a) => Close();
      mnuHelpContent.Click += (s, a) => ShowHelp(Path.ChangeExtension(GetType().Assembly.Location, ".chm"));
      mnuHelpVisa.Click += (s, a) => ShowHelp(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "visa.chm"));
      mnuHelpCom.Click += (s, a) => ShowHelp(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "visacom.chm"));
      mnuHelpSicl.Click += (s, a) => ShowHelp(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sicl.chm"));
      mnuAbout.Click += (s, a) => ShowAbout();

      IOMonitorPublicAPIs monitor = IOMonitorPublicAPIs.Instance;
      monitor.ActionMessageReceived = (s, m) => Dispatcher.BeginInvoke(new Action(() => { mMessages.Add(m); mLog.Append(m); }));
      monitor.StartMonitoring();
      Closed += (s, a) => monitor.StopMonitoring();
      ShowInterval();
    }

    private void ShowInterval()
    {
      mStatus.Text = string.Format("Sampling interval: {0} s", IOMonitorPublicAPIs.Instance.ReceiveIntervalSecond);
    }

    private void OpenLogFile()
    {
      OpenFileDialog dialog = new OpenFileDialog { FileName = mLog.FilePath, Filter = "Log files (*.log)|*.log|All files (*.*)|*.*" };
      if (dialog.ShowDialog(this) != true)
        return;
      mMessages.Clear();
      foreach (SimpleMessage m in MessageLog.Load(dialog.FileName))
        mMessages.Add(m);
    }

    private void Print()
    {
      PrintDialog dialog = new PrintDialog();
      if (dialog.ShowDialog() != true)
        return;
      FlowDocument document = new FlowDocument { PagePadding = new Thickness(48), ColumnWidth = double.MaxValue };
      foreach (SimpleMessage m in mMessages)
        document.Blocks.Add(new Paragraph(new Run(MessageLog.Format(m))));
      dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, AppName);
    }

    /// <summary>Edits the sampling interval: at most one message is shown per interval.</summary>
    private void ShowOptions()
    {
      TextBox seconds = new TextBox { Text = IOMonitorPublicAPIs.Instance.ReceiveIntervalSecond.ToString(), MinWidth = 60, Margin = new Thickness(6) };
      Button ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75, Margin = new Thickness(6) };
      Button cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 75, Margin = new Thickness(6) };
      StackPanel panel = new StackPanel { Margin = new Thickness(6) };
      panel.Children.Add(new TextBlock { Text = "Sampling interval (seconds):", Margin = new Thickness(6) });
      panel.Children.Add(seconds);
      panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
      AcclDialog dialog = new AcclDialog { Title = "Options", Content = panel, Owner = this };
      ok.Click += (s, a) => dialog.DialogResult = true;

      int value;
      if (dialog.ShowDialog() == true && int.TryParse(seconds.Text, out value) && value > 0)
      {
        IOMonitorPublicAPIs.Instance.ReceiveIntervalSecond = value;
        ShowInterval();
      }
    }

    private void ShowHelp(string chmFile)
    {
      try
      {
        Process.Start("hh.exe", chmFile);
      }
      catch
      {
        MessageBox.Show(chmFile + " help file cannot be found.", AppName, MessageBoxButton.OK);
      }
    }

    private void ShowAbout()
    {
      string version = string.Empty;
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion"))
      {
        if (key != null)
          version = (key.GetValue("CurrentVersion") as string) ?? string.Empty;
      }

      AboutBox aboutBox = new AboutBox(AppName, string.Format("Version: {0}", version), string.Format("2002-{0}", DateTime.Now.Year), null);
      aboutBox.Commands.Clear();
      aboutBox.ShowModal(this);
    }
  }
}
