/*
 * Drives the main window. It owns the interactive I/O view model, exposes commands for connect,
 * disconnect, exit, help and about, and keeps Text in step with the connection state. Connecting
 * goes through a dialog that edits the last good address, then through Connect(string), which
 * updates Text and the disconnect flag from the I/O model's IsConnected. When a startup address
 * was given, OnLoaded tries it at once behind a connecting view.
 */
using Agilent.Ccl.Wsl.UI;
using Agilent.Ccl.Wsl.UI.Dialogs;

using Agilent.TMFramework.InstrumentIO;

using Microsoft.Win32;

using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel.Composition;
using System.Windows.Documents;
using System.Diagnostics;

namespace Agilent.TMToolkit.Apps {
    [Export]
    public class MainViewModel : ViewModel {
        private string mStartupAddress = string.Empty;
        private string mText = string.Empty;
        private string mTitle = string.Empty;

        /// <summary>
        /// Last address that connected, or the default set in the constructor; it prefills the
        /// address dialog and appears in the connected title.
        /// </summary>
        private string mAddress;
        private string mAppName;
        private InteractiveIOViewModel mInteractiveIo = new InteractiveIOViewModel();
        /// <summary>
        /// Enables DisconnectCommand; set from IsConnected after each connect attempt and cleared
        /// after disconnecting.
        /// </summary>
        private bool mCanDisconnect = false;

        // Commands
        private ICommand mConnectCommand;
        private ICommand mDisconnectCommand;
        private ICommand mExitCommand;
        private ICommand mHelpCommand;
        private ICommand mAboutCommand;

        public MainViewModel() {
            mAppName = ResMgr.GetString("ProductName");

            // Set default GPIB address
            mAddress = @"GPIB0::7::INSTR";
        }

        // Commands

        public ICommand ConnectCommand {
            get {
                if (mConnectCommand == null) {
                    mConnectCommand = new RelayCommand(() => {
                        Connect();
                    }, () => {
                        return true;
                    });
                }

                return mConnectCommand;
            }
        }

        public ICommand DisconnectCommand {
            get {
                if (mDisconnectCommand == null) {
                    mDisconnectCommand = new RelayCommand(() => {
                        mInteractiveIo.Disconnect();

                        // Runs after Disconnect, so the title is rebuilt from the new connection
                        // state.
                        Text = UpdateTitleBarString();

                        mCanDisconnect = false;
                    }, () => { return mCanDisconnect; });
                }

                return mDisconnectCommand;
            }
        }

        public ICommand ExitCommand {
            get {
                if (mExitCommand == null) {
                    mExitCommand = new RelayCommand(() => {
                        Application.Current.Shutdown();
                    }, () => {
                        return true;
                    });
                }

                return mExitCommand;
            }
        }

        /// <summary>
        /// HelpCommand
        /// </summary>
        public ICommand HelpCommand {
            get {
                if (mHelpCommand == null) {
                    mHelpCommand = new RelayCommand(() => {
                        // The help file is looked for next to the assembly under the same base
                        // name, e.g. a program file Tool.exe maps to Tool.chm in the same folder.
                        // It is opened with the Windows HTML Help viewer.
                        string chmFile = GetType().Module.Assembly.Location;
                        chmFile = System.IO.Path.ChangeExtension(chmFile, ".chm");

                        try {
                            System.Diagnostics.Process.Start("hh.exe", chmFile);
                        }
                        catch {
                            System.Windows.Forms.MessageBox.Show(chmFile + " help file cannot be found.", mAppName, System.Windows.Forms.MessageBoxButtons.OK);
                        }
                    }, () => {
                        return true;
                    });
                }

                return mHelpCommand;
            }
        }

        /// <summary>
        /// AboutCommand
        /// </summary>
        public ICommand AboutCommand {
            get {
                if (mAboutCommand == null) {
                    mAboutCommand = new RelayCommand(() => {
                        AboutBox aboutBox = null;
                        // Any exception while building or showing the about box is swallowed, so
                        // the command then does nothing visible.
                        try {
                            // The about box shows the product name, the version read from the
                            // registry (blank if absent), a year range ending with the current
                            // year, and the application icon.
                            aboutBox = new AboutBox(
                                AppName,
                                string.Format("Version: {0}", GetIOLSVersionString()),
                                string.Format("2002-{0}", DateTime.Now.Year.ToString()),
                                new Uri("pack://application:,,,/Agilent.TMFramework.InstrumentIO.InteractiveIO;component/Images/InteractiveIOIcon.ico"));

                            aboutBox.AdditionalInformation = ResMgr.GetString("AboutBox_Desc");

                            Hyperlink urlHomeLink = new Hyperlink(new Run("Keysight Home Page")) { NavigateUri = new Uri("http://www.keysight.example") };
                            urlHomeLink.RequestNavigate += delegate(object s, System.Windows.Navigation.RequestNavigateEventArgs e) {
                                try {
                                    using (System.Diagnostics.Process.Start(e.Uri.ToString())) {
                                    }
                                }
                                catch {
                                } // should never happened due to the URI pre-existance, but we must still ignore any failure
                            };

                            // The license text block is emptied and reused to hold the home page
                            // link.
                            System.Windows.Controls.TextBlock advisoryTextBlock = aboutBox.UIElements.ApplicationLicenseInformationTextBlock;
                            advisoryTextBlock.Text = string.Empty;
                            advisoryTextBlock.Inlines.Add(urlHomeLink);
                            advisoryTextBlock.Visibility = Visibility.Visible;

                            aboutBox.Commands.Clear();

                            aboutBox.ShowModal(Application.Current.MainWindow);
                        }
                        catch (Exception) { }
                    }, () => {
                        return true;
                    });
                }

                return mAboutCommand;
            }
        }

        public string StartupAddress {
            get { return mStartupAddress; }
            // Null is stored as empty, so OnLoaded's emptiness test is the only check needed.
            set { mStartupAddress = value ?? string.Empty; }
        }

        public string Text {
            get { return mText; }
            set {
                if (mText != value) {
                    mText = value;

                    OnPropertyChanged("Text");
                }
            }
        }

        public string AppName {
            get { return mAppName; }
        }

        public InteractiveIOViewModel InteractiveIo {
            get { return mInteractiveIo; }
        }

        /// <summary>
        /// Edits a copy of the address in a ResourceViewModel, so cancelling the dialog leaves
        /// mAddress as it was; only an OK result leads to a connection attempt.
        /// </summary>
        private void Connect() {
            ResourceView resView = new ResourceView();

            ResourceViewModel resViewModel = new ResourceViewModel();
            resViewModel.ResourceName = mAddress;

            resView.DataContext = resViewModel;

            // Set the Owner property so that when the add GPIB device dialog is displayed, the Interactive IO App window is not centered on the screen behind the dialog changing position (which looks like a bug)
            resView.Owner = Application.Current.MainWindow;

            if (resView.ShowDialog().Value) {
                Connect(resViewModel.ResourceName);
            }
        }

        /// <summary>
        /// Tries a connection while the wait cursor shows. mAddress changes only when the I/O
        /// model's Connect returns without throwing, so a failed address is not offered again in
        /// the dialog. An InteractiveIoException is written to the message output prefixed with " !
        /// "; any other exception is swallowed and only the title is refreshed. Afterwards the
        /// disconnect flag is taken from IsConnected, whichever branch ran.
        /// </summary>
        private void Connect(string address) {
            try {
                Mouse.OverrideCursor = Cursors.Wait;

                mInteractiveIo.Connect(address);

                mAddress = address;

                Text = UpdateTitleBarString();
            }
            catch (InteractiveIoException ex) {
                Text = UpdateTitleBarString();

                mCanDisconnect = false;

                mInteractiveIo.MessageWriter.WriteLine(" ! " + ex.Message);
            }
            catch (Exception) {
                mCanDisconnect = false;

                Text = UpdateTitleBarString();
            }
            finally {
                // The override cursor is reset in finally so the wait cursor never outlives the
                // attempt.
                Mouse.OverrideCursor = null;
            }

            if (mInteractiveIo.IsConnected()) {
                mCanDisconnect = true;
            }
            else {
                mCanDisconnect = false;
            }
        }

        /// <summary>
        /// Builds the title text from the connection state. When connected it also writes a
        /// "Connected" line with the address to the message output, so every call made while
        /// connected logs that line again. The connected title resource is a format string that
        /// takes the address as its argument.
        /// </summary>
        private string UpdateTitleBarString() {
            if (mInteractiveIo.IsConnected()) {
                mInteractiveIo.MessageWriter.WriteLine(ResMgr.GetString(@"Connected") + @" " + mAddress);

                string _mConnected = ResMgr.GetString(@"TitleConnected");
                return string.Format(_mConnected, mAddress);
            }

            return ResMgr.GetString(@"TitleNotConnected");
        }

        /// <summary>
        /// Runs the startup connection when a command-line address was given. A modeless connecting
        /// view shows the status text, Connect(string) runs on this thread, and the view is closed
        /// in finally whatever the outcome. Connect(string) handles its own connection errors, so
        /// the catch here only traces failures that escape it, such as from showing the view.
        /// </summary>
        public void OnLoaded() {
            if (!string.IsNullOrEmpty(StartupAddress)) {
                ConnectingViewModel viewModel = new ConnectingViewModel();
                viewModel.Status = string.Format(ResMgr.GetString("Connecting"), StartupAddress);

                ConnectingView connectingView = new ConnectingView();
                connectingView.DataContext = viewModel;

                try {
                    connectingView.Show();
                    DispatcherExtensions.DoEvents();

                    Connect(StartupAddress);
                }
                catch (Exception ex) {
                    Trace.WriteLine(string.Format("{0} \r\n{1}", ex.Message, (ex.InnerException == null) ? string.Empty : ex.InnerException.Message));
                }
                finally {
                    connectingView.Close();
                }
            }
        }

        /// <summary>
        /// Reads the I/O library version string from a value under the local-machine registry; a
        /// missing key or value gives an empty string.
        /// </summary>
        private string GetIOLSVersionString() {
            string registryPath = @"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion";
            string versionKeyName = "CurrentVersion";
            string versionKeyValue = string.Empty;

            using (RegistryKey versionKey = Registry.LocalMachine.OpenSubKey(registryPath)) {
                if (versionKey != null) {
                    versionKeyValue = (string)versionKey.GetValue(versionKeyName);

                    if (versionKeyValue == null) {
                        versionKeyValue = string.Empty;
                    }
                }
            }

            return versionKeyValue;
        }
    }
}
