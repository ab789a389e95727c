namespace Agilent.TMFramework.Connectivity.IOServer
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using global::Connectivity.CommonOsAbstractions;

    using Agilent.TMFramework.Connectivity.Common.AgilentIO;

    static class JalriLinMain
    {
        internal delegate void AppendTextDelegate(string str);
        private static string[] argList;

        private delegate void QuitWhenParentExitsDelegate(int processID);

        private static IoLogToFile _ioServerLog = null;

        // construct log paths and parameters

        // output directory: %programdata%\Keysight\Keysight IO Libraries\IoServerLogs
        //
        // file name: IoServerLog_{pid}.log for example, "IoServerLog_4144.log"
        private static string _assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
        private static string _ioServerLogTag = string.Format("{0} Log", _assemblyName);  // tag is recorded in log file for each log entry
        private const int _maxLogFileSize = 500000;

        [STAThread]
        static void Main(string[] args)
        {
            argList = args;

            // argList[0] holds the pid of the parent process that started this server.
            // We need the pid so that this process can act as a watchdog and exit if the parent process ends before
            // JalriLin.exe could quit ( e.g. if a client opens a sicl session to the server and ends without closing the session ).
            // If this happens, this watchdog thread will quit JalriLin.exe when the parent process quits.

            if (argList.Length > 1)
            {
                int processID = Int32.Parse(argList[0]); // catch conditions that will cause a fatal exception

                IAsyncResult asyncResult = null;
                QuitWhenParentExitsDelegate del = null;

                if (0 != processID)
                {
                    del = new QuitWhenParentExitsDelegate(QuitWhenParentExits);

                    // Asynchronous call to the QuitWhenParentExits method
                    asyncResult = del.BeginInvoke(processID, null, null);
                }

                Initialize();

                // Wait for thread in QuitWhenParentExits method
                if (asyncResult != null)
                {
                    asyncResult.AsyncWaitHandle.WaitOne();

                    if (asyncResult.IsCompleted)
                    {
                        del.EndInvoke(asyncResult);
                        if (_ioServerLog != null)
                        {
                            _ioServerLog.Message(string.Format("{0}: Watchdog thread EndInvoke has been called.", _assemblyName));
                        }

                        return;
                    }
                }
                else if (_ioServerLog != null)
                {
                    _ioServerLog.Message(string.Format("{0}: Watchdog thread was not created.", _assemblyName));
                }
            }
        }

        private static void QuitWhenParentExits(int processID)
        {
            Process p = Process.GetProcessById(processID);

            // Wait in one-hour steps until the parent process has exited.
            int milliseconds = 60 * 60 * 1000;
            // (Under Mono WaitForExit returns at once for a process that is not its child: the pause keeps it from spinning.)
            do { System.Threading.Thread.Sleep(500); }
            while (!p.WaitForExit(milliseconds));

            p.Close();
        }

        private static void Initialize()
        {
            string portName = argList[1]; // catch conditions that will cause a fatal exception
            bool testMode = (argList.Length > 2 && argList[2].ToLower() == "true") ? true : false;

            JalriLinImplementation.VerboseLevel = AgDebugSettings.GetAttributeValueInt("JalriLin", "Verbosity", 0);
            // Verbosity argument overrules the debug setting
            if (argList.Length > 3)
            {
                try { JalriLinImplementation.VerboseLevel = int.Parse(argList[3]); }
                catch
                {
                }
            }
            // force verbosity for testmode
            else if (testMode)
            {
                JalriLinImplementation.VerboseLevel = 1;
            }

            // handle log file startup
            if ((_ioServerLog == null) && (JalriLinImplementation.VerboseLevel > 0))
            {
                try
                {
                    // construct log file path and save
                    string fileName = string.Format(@"IoServerLog_{0}.log", Process.GetCurrentProcess().Id);
                    string logDir = @"IoServerLogs";
                    string sharedAppData = Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    string shareDir = Path.Combine(sharedAppData, @"Keysight\Keysight IO Libraries", logDir);
                    if (!Directory.Exists(shareDir))
                    {
                        Directory.CreateDirectory(shareDir);
                    }

                    string fqFileName = Path.Combine(shareDir, fileName);

                    _ioServerLog = IoLogToFile.CreateInstance(fqFileName, _ioServerLogTag, _maxLogFileSize, true);
                }
                catch
                {
                    // preclude logging
                    _ioServerLog = null;
                }
            }

            /* Create class to handle IPC between the client and RemoteServerImplementation
             * The instantiation of the class establishes the IPC port and channel
             */
            AppendTextDelegate appendTextDelegate = (_ioServerLog != null) ? _ioServerLog.Message : (AppendTextDelegate)null;
            RemoteServer remoteServer = new RemoteServer(portName, testMode, appendTextDelegate);

            if (null != _ioServerLog)
            {
                string testModeString = testMode ? " (Test Mode)" : string.Empty;
                _ioServerLog.Message(string.Format("{0}{1}: {2}", Assembly.GetExecutingAssembly().GetName().Name, testModeString, portName));
            }
        }  // Initialize
    }  // JalriLinMain
}  // namespace IOServer
