/*
 * Runs the instrument simulator for the VISA tests and reads the port it prints on its first
 * output line. It then lists the resources the tests may open in this process's VISA_SIM_RESOURCES
 * variable. Dispose kills the simulator.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Visa.Tests
{
    /// <summary>
    /// Starts the instrument simulator on a free loopback port, points the native VISA stand-in at it
    /// (VISA_SIM_RESOURCES) and ends the simulator afterwards.
    /// </summary>
    public sealed class SimulatorFixture : IDisposable
    {
        public const string Instrument = "TCPIP0::127.0.0.1::inst0::INSTR";

        private readonly Process _simulator;

        public SimulatorFixture()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstrumentSimulator.exe");
            // The type Mono.Runtime exists only under mono. In that case the exe is passed to
            // mono; otherwise it is started directly.
            bool mono = Type.GetType("Mono.Runtime") != null;
            _simulator = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string line = _simulator.StandardOutput.ReadLine();
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
            Socket = "TCPIP0::127.0.0.1::" + Port + "::SOCKET";
            // Entries are separated by ';'. Only the INSTR entry carries "=port"; the socket name
            // already contains the port.
            Environment.SetEnvironmentVariable("VISA_SIM_RESOURCES", string.Join(";",
                Instrument + "=" + Port, Socket, "GPIB0::22::INSTR", "VXI0::MEMACC", "PXI0::MEMACC", "PXI0::BACKPLANE", "VXI0::BACKPLANE"));
        }

        public int Port { get; private set; }

        public string Socket { get; private set; }

        public void Dispose()
        {
            _simulator.Kill();
            _simulator.WaitForExit();
            _simulator.Dispose();
        }
    }
}
