/*
 * Watches the drivers folder under the IO install directory for the VXI-11 server driver DLL being
 * created, deleted or renamed, and asks the request service to auto-configure the owning agent
 * when that happens. StartBackgroundProcessing hands the work to a task that sets up the watcher,
 * blocks on the cancellation token's wait handle, and unhooks the handlers once the token is
 * signalled. The handler turns event raising off while the auto-config request runs and back on
 * afterwards. All three event kinds share one handler and one watcher.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentVxi11Server
{
    internal class BackgroundProcessVxi11Server : IDiscoveryBackgroundProcess
    {
        /// <summary>
        /// Receives the auto-config request; the agent passed with it is the one to be
        /// reconfigured.
        /// </summary>
        private readonly IRequestService _server;
        private readonly IInterfaceAgent _agent;
        private IAceLog _log;
        /// <summary>
        /// Base name of the driver DLL; SetWatcherFilter appends "32.dll" to it to build the
        /// watcher filter.
        /// </summary>
        private string _tulipDriverNamePattern;

        private FileSystemWatcher _AgVxi11ServerTulipDriverWatcher;

        public BackgroundProcessVxi11Server(IRequestService server, IInterfaceAgent agent, IAceLog log)
        {
            _server = server;
            _agent = agent;
            _log = log;
            _tulipDriverNamePattern = "AgilentLan488Server";

            // Created without a path or filter; FileSystemWatcherTask sets both before it enables
            // events.
            _AgVxi11ServerTulipDriverWatcher = new FileSystemWatcher();
        }

        public string TulipDriverNamePattern
        {
            get
            {
                return _tulipDriverNamePattern;
            }
            set
            {
                // Only a real change rebuilds the filter, so assigning the same name again leaves
                // the watcher as it is.
                if (_tulipDriverNamePattern != value)
                {
                    _tulipDriverNamePattern = value;
                    SetWatcherFilter();
                }
            }
        }

        private void SetWatcherFilter()
        {
            // Example: "AgilentLan488Server" gives the filter "AgilentLan488Server32.dll", which
            // matches only that one file name.
            string pattern = string.Format("{0}32.dll", _tulipDriverNamePattern);
            _AgVxi11ServerTulipDriverWatcher.Filter = pattern;
        }

        #region IDiscoveryBackgroundProcess Members

        public void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            // Returns at once; the started task keeps its thread until cancellation, and its own
            // try/catch keeps setup errors from escaping.
            Task.Factory.StartNew(() => FileSystemWatcherTask(cancellationToken));
        }

        #endregion

        private void FileSystemWatcherTask(CancellationToken cancellationToken)
        {
            // Add any file system watchers you need
            try
            {
                // Calculate drivers folder
                string iolsInstallDir = IoRegistry.IolsInstallDir;
                string driversFolder = Path.Combine(iolsInstallDir, "drivers");

                // Path and filter are set before EnableRaisingEvents is turned on; a missing
                // drivers folder makes this throw, and the catch below logs it.
                _AgVxi11ServerTulipDriverWatcher.Path = driversFolder;
                SetWatcherFilter();

                _AgVxi11ServerTulipDriverWatcher.Deleted += OnAgVxi11ServerTulipDriverChanged;
                _AgVxi11ServerTulipDriverWatcher.Created += OnAgVxi11ServerTulipDriverChanged;
                _AgVxi11ServerTulipDriverWatcher.Renamed += OnAgVxi11ServerTulipDriverChanged;
                _AgVxi11ServerTulipDriverWatcher.EnableRaisingEvents = true;

                if (_log != null)
                {
                    _log.Message(string.Format("=== {0} IoAgentModuleVxi11Server setup tulip driver watcher successfully...",
                    LogUtils.MethodName(this)));
                }

                // wait for the cancel event
                WaitHandle waitHandle = cancellationToken.WaitHandle;
                // Blocks here until the token is cancelled, while the watcher keeps raising events
                // on other threads.
                waitHandle.WaitOne();

                // Raising stops before the handlers are detached, so teardown runs with no events
                // being delivered.
                _AgVxi11ServerTulipDriverWatcher.EnableRaisingEvents = false;
                _AgVxi11ServerTulipDriverWatcher.Deleted -= OnAgVxi11ServerTulipDriverChanged;
                _AgVxi11ServerTulipDriverWatcher.Created -= OnAgVxi11ServerTulipDriverChanged;
                _AgVxi11ServerTulipDriverWatcher.Renamed -= OnAgVxi11ServerTulipDriverChanged;
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("=== {0} IoAgentVxi11Server failed to setup tulip driver watcher. Error message: {1}",
                        LogUtils.MethodName(this), e.Message));
                }
                if (_AgVxi11ServerTulipDriverWatcher != null)
                {
                    _AgVxi11ServerTulipDriverWatcher = null;
                }
            }
        }

        private void OnAgVxi11ServerTulipDriverChanged(object sender, FileSystemEventArgs args)
            {
            try
            {
                // Switched off while the request runs, so file changes made during auto config do
                // not start another request; the finally block turns it back on even when the
                // request throws.
                _AgVxi11ServerTulipDriverWatcher.EnableRaisingEvents = false;
                _server.RequestAutoConfig(_agent);

                if (_log != null)
                {
                    _log.Message(string.Format("=== {0} VXI-11 server auto config thread finished.",
                        LogUtils.MethodName(this)));
                }                
            }
            catch (Exception e)
            {
                if (_log != null)
                {
                    _log.Message(string.Format("=== {0} VXI-11 server auto config failed. Error message: {1}",
                        LogUtils.MethodName(this), e.Message));
                }
            }
            finally
            {
                _AgVxi11ServerTulipDriverWatcher.EnableRaisingEvents = true;
            }
        }
    }
}
