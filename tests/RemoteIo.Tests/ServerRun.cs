/*
 * Process helpers for the remote I/O tests. SimulatorFixture starts one instrument simulator for
 * the "simulator" collection, reads its port from the first line it prints, and publishes the port
 * in environment variables that every later child process inherits. ServerRun starts JalriLin.exe
 * with a fresh IPC port name, creates a remoting proxy and retries until the server answers. Both
 * kill their process on Dispose, and ServerRun also deletes the IPC socket file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Agilent.TMFramework.Connectivity.IOServer;
using Xunit;

namespace RemoteIo.Tests
{
    /// <summary>
    /// The instrument simulator on a free loopback port, with the SICL and VISA stand-ins pointed at it (SICL_SIM_LAN_PORT,
    /// VISA_SIM_RESOURCES; a server started from here inherits them). Ended afterwards.
    /// </summary>
    public sealed class SimulatorFixture : IDisposable
    {
        public const string VisaInstrument = "TCPIP0::127.0.0.1::inst0::INSTR";

        private readonly Process _simulator;

        public SimulatorFixture()
        {
            // The simulator is started with argument "0" and redirected output, so the fixture can
            // read the port it reports.
            _simulator = ServerRun.StartMono("InstrumentSimulator.exe", "0", true);
            string line = _simulator.StandardOutput.ReadLine();
            string port = line.Substring(line.LastIndexOf(':') + 1);
            // Set in this process so that servers started afterwards inherit both variables.
            Environment.SetEnvironmentVariable("SICL_SIM_LAN_PORT", port);
            Environment.SetEnvironmentVariable("VISA_SIM_RESOURCES", VisaInstrument + "=" + port);
        }

        public void Dispose()
        {
            _simulator.Kill();
            _simulator.WaitForExit();
            _simulator.Dispose();
        }
    }

    /// <summary>
    /// Every class marked [Collection("simulator")] shares one SimulatorFixture, and these classes
    /// do not run in parallel.
    /// </summary>
    [CollectionDefinition("simulator")]
    public class SimulatorCollection : ICollectionFixture<SimulatorFixture>
    {
    }

    /// <summary>JalriLin.exe started by hand: "JalriLin.exe parentPid portName [True|False [verbosity]]".</summary>
    public sealed class ServerRun : IDisposable
    {
        public readonly Process Server;
        public readonly JalriLinInterface Remote;
        private readonly string _port;

        public ServerRun(int parentPid, string more = "", string programData = null)
        {
            // A fresh name for each run keeps servers from different tests from sharing an IPC
            // port.
            _port = JalriLinInterface.ipcPortNameBase + "test_" + Guid.NewGuid().ToString("N");
            Server = StartMono("JalriLin.exe", parentPid + " " + _port + " " + more, false, programData);
            // GetObject only builds a proxy; whether the server is listening shows only on the
            // first call.
            Remote = (JalriLinInterface)Activator.GetObject(typeof(JalriLinInterface),
                string.Format("ipc://{0}/{1}", _port, JalriLinInterface.ipcURIName));
            // Ready is retried every 100 ms. The exception filter lets the error through once i
            // reaches 100, about 10 s, or as soon as the server process has exited, so a crashed
            // server fails the test at once.
            for (int i = 0; ; i++)
            {
                try
                {
                    Remote.Ready();
                    break;
                }
                catch (Exception) when (i < 100 && !Server.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static Process StartMono(string exe, string arguments, bool redirect, string programData = null)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            var info = new ProcessStartInfo("mono", "\"" + path + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirect,
            };
            if (programData != null)
            {
                // ProgramData is overridden only when given; otherwise the child inherits this
                // process's value.
                info.EnvironmentVariables["ProgramData"] = programData;
            }
            return Process.Start(info);
        }

        public void Dispose()
        {
            // Kill only while running; WaitForExit then ensures the process has ended before its
            // handle is disposed.
            if (!Server.HasExited)
            {
                Server.Kill();
            }
            Server.WaitForExit();
            Server.Dispose();
            DeleteIpcPort(_port);
        }

        /// <summary>Under Mono an IPC port is a socket file in the temp folder; a server that was ended leaves it.</summary>
        public static void DeleteIpcPort(string port)
        {
            // File.Delete does nothing when the file is already gone, so this is harmless after a
            // clean exit.
            File.Delete(Path.Combine(Path.GetTempPath(), port));
        }
    }
}
