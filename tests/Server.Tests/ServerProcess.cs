using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Agilent.Tlo.Kf.Comm;

namespace Server.Tests
{
    /// <summary>
    /// The server as its README starts it: `mono AceServer.exe settings.ini`, here with every file in a temporary folder
    /// (an empty data store at first) and a free bus port. Kill stops it as a crash or service stop would; Start again
    /// runs it on the same folder.
    /// </summary>
    internal sealed class ServerProcess : IDisposable
    {
        public const string ServiceName = "AceDiscoveryService";
        private Process _process;

        public ServerProcess(IDictionary<string, string> environment = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "PXI"));
            Port = FreePort();
            Environment = environment ?? new Dictionary<string, string>();
            File.WriteAllText(SettingsFile, string.Join("\n",
                "[Server]",
                "ServiceName=" + ServiceName,
                "BusPort=" + Port,
                "DataStorePath=config.sqlite",
                "LogFile=server.log",
                "PxiConfigBranch=PXI",
                "ChassisDeletePath=PXI",
                "ChassisRenumberPath=PXI",
                "ChassisRenumberFile=ChassisNumberInfo.xml",
                ""));
            Start();
        }

        public string Folder { get; private set; }

        public int Port { get; private set; }

        public IDictionary<string, string> Environment { get; private set; }

        public string SettingsFile
        {
            get { return Path.Combine(Folder, "AceServer.ini"); }
        }

        /// <summary>Starts the server and waits until its first scan is done.</summary>
        public void Start()
        {
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AceServer.exe"), SettingsFile))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            foreach (var variable in Environment)
            {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            var ready = new ManualResetEventSlim();
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("First scan done"))
                {
                    ready.Set();
                }
            };
            _process.ErrorDataReceived += (sender, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            if (!ready.Wait(60000))
            {
                Kill();
                throw new TimeoutException("The server did not finish its first scan; log: " + ReadLog());
            }
            CommMgr.Port = Port;
        }

        public void Kill()
        {
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
            _process = null;
            // Lets the bus see the link to the ended server close.
            Thread.Sleep(300);
        }

        public string ReadLog()
        {
            string log = Path.Combine(Folder, "server.log");
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>Calls one API method; the server's error comes back as a BusException.</summary>
        public ArgMap Call(string method, ArgMap args, int timeout = 20000)
        {
            CommMgr.Port = Port;
            ArgMap result = null;
            string error = null;
            var done = new ManualResetEventSlim();
            CommMgr.instance.Call(CommMgr.instance.ServiceHost, ServiceName, method, args ?? new ArgMap(),
                reply => { result = reply; done.Set(); },
                message => { error = message; done.Set(); },
                timeout);
            done.Wait();
            if (error != null)
            {
                throw new BusException(error);
            }
            return result;
        }

        public void Dispose()
        {
            Kill();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    internal sealed class BusException : Exception
    {
        public BusException(string message) : base(message)
        {
        }
    }
}
