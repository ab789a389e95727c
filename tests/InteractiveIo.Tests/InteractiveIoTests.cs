/*
 * Runs InteractiveIOViewModel against a simulator process and against a TCP listener the test
 * creates itself. SimulatorFixture starts the simulator once per class, reads the port it reports,
 * and builds a socket resource string from it. Before a view model connects, UseResources puts
 * into VISA_SIM_RESOURCES every resource string the test will open. Each test then checks the
 * transcript in MessageWriter.Text: "->" marks sent text, "<-" received text and " ! " errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Agilent.TMFramework.InstrumentIO;
using Xunit;

namespace InteractiveIo.Tests
{
    /// <summary>
    /// Starts the instrument simulator on a free loopback port and ends it afterwards.
    /// </summary>
    public sealed class SimulatorFixture : IDisposable
    {
        private readonly Process _simulator;

        public SimulatorFixture()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstrumentSimulator.exe");
            // Under Mono the exe is started through the mono launcher, with the quoted path as its
            // first argument; otherwise the exe is started directly.
            bool mono = Type.GetType("Mono.Runtime") != null;
            // The trailing "0" is the port argument, and the first output line then reports the
            // port actually used.
            _simulator = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Blocks until the first output line arrives and takes the text after its last colon
            // as the port. For example, a line ending ":49152" yields port 49152 in the resource
            // string.
            string line = _simulator.StandardOutput.ReadLine();
            Address = "TCPIP0::127.0.0.1::" + line.Substring(line.LastIndexOf(':') + 1) + "::SOCKET";
        }

        public string Address { get; private set; }

        public void Dispose()
        {
            // Killing and then waiting ensures the process has exited before its handle is
            // disposed.
            _simulator.Kill();
            _simulator.WaitForExit();
            _simulator.Dispose();
        }
    }

    // Part 004: the interactive I/O view model that part 008's main window shows, run under Mono
    // against the VISA stand-in (part 012 over libvisa32.so).
    public class InteractiveIoTests : IClassFixture<SimulatorFixture>
    {
        private readonly SimulatorFixture _simulator;

        public InteractiveIoTests(SimulatorFixture simulator)
        {
            _simulator = simulator;
        }

        private static void UseResources(params string[] names)
        {
            // The names are joined with semicolons into one variable that the VISA session reads
            // when it opens.
            Environment.SetEnvironmentVariable("VISA_SIM_RESOURCES", string.Join(";", names));
        }

        [Fact]
        public void ConnectQueryIdentityAndDisconnect()
        {
            UseResources(_simulator.Address);
            var io = new InteractiveIOViewModel();

            io.Connect(_simulator.Address);
            Assert.True(io.IsConnected());
            io.CommandText = "*IDN?";
            io.QueryCommand.Execute(null);
            io.Disconnect();

            Assert.False(io.IsConnected());
            // Each sent or received line ends with Environment.NewLine, including the last one.
            Assert.Equal("-> *IDN?" + Environment.NewLine + "<- VISA-STANDIN,INSTRUMENT-SIMULATOR,0,1.0" + Environment.NewLine,
                io.MessageWriter.Text);
        }

        [Fact]
        public void DeviceClearThenReadStatusByte()
        {
            UseResources(_simulator.Address);
            var io = new InteractiveIOViewModel();

            io.Connect(_simulator.Address);
            io.DeviceClearCommand.Execute(null);
            io.ReadStatusByteCommand.Execute(null);
            io.Disconnect();

            // The status byte reads 0 after the device clear.
            Assert.Equal("-> Device Clear" + Environment.NewLine + "<- Read STB: 0" + Environment.NewLine, io.MessageWriter.Text);
        }

        [Fact]
        public void BadAddressThrowsInteractiveIoExceptionWithItsCode()
        {
            // Nothing listens at that address.
            UseResources(_simulator.Address, "TCPIP0::127.0.0.1::1::SOCKET");
            var io = new InteractiveIOViewModel();

            var ex = Assert.Throws<InteractiveIoException>(() => io.Connect("TCPIP0::127.0.0.1::1::SOCKET"));

            // The same code must appear twice: once in the VISA error text and once in an "Error
            // code:" line.
            Assert.Contains("VISA error 0xBFFF0011", ex.Message);
            Assert.Contains("Error code: 0xBFFF0011", ex.Message);
            // A failed Connect leaves the view model disconnected.
            Assert.False(io.IsConnected());
        }

        [Fact]
        public void SessionUsesTheTimeoutAndLineEndingOfTheOptions()
        {
            // An instrument of the test's own: it records one message up to '\r' and answers "A\rB\n".
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string address = "TCPIP0::127.0.0.1::" + ((IPEndPoint)listener.LocalEndpoint).Port + "::SOCKET";
            string received = null;
            var instrument = new Thread(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        var data = new StringBuilder();
                        while (!data.ToString().EndsWith("\r"))
                        {
                            data.Append((char)stream.ReadByte());
                        }
                        received = data.ToString();
                        byte[] reply = Encoding.ASCII.GetBytes("A\rB\n");
                        stream.Write(reply, 0, reply.Length);
                        // Holding the connection open keeps the third read waiting until its
                        // timeout instead of seeing the end of the stream.
                        stream.ReadByte();   // until the session closes
                    }
                }
                catch (Exception)
                {
                    // The session never came or the listener was stopped.
                }
            }) { IsBackground = true };
            instrument.Start();
            try
            {
                UseResources(address);
                var io = new InteractiveIOViewModel();
                // The 400 ms timeout is what the third read must wait out; the assert accepts 300
                // to 1500 ms.
                io.Options.Timeout = 400;
                // "\r" is appended to the sent command ("MEAS?\r") and also ends each read, so
                // "A\rB\n" arrives as two reads.
                io.Options.EolSequence = "\r";
                io.Connect(address);

                io.CommandText = "MEAS?";
                io.QueryCommand.Execute(null);   // the read ends at the line ending: "A\r"
                io.ReadCommand.Execute(null);    // "B\n"
                var clock = Stopwatch.StartNew();
                io.ReadCommand.Execute(null);    // nothing more: ends after the options' timeout
                clock.Stop();
                io.Disconnect();

                Assert.Equal("MEAS?\r", received);
                // Splitting on newlines gives one transcript entry per element; only the first
                // four entries are checked.
                string[] lines = io.MessageWriter.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                Assert.Equal(new[] { "-> MEAS?", "<- A", "<- B" }, new[] { lines[0], lines[1], lines[2] });
                // The timed-out read is logged as an error line that starts with " ! ".
                Assert.StartsWith(" ! VISA error 0xBFFF0015", lines[3]);
                Assert.InRange(clock.ElapsedMilliseconds, 300, 1500);
            }
            finally
            {
                listener.Stop();
                // The join is bounded to 5 s so a stuck instrument thread cannot stall the test
                // run.
                instrument.Join(5000);
            }
        }
    }
}
