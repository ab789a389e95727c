/*
 * Tests the remote I/O server JalriLin.exe against the instrument simulator shared by the
 * "simulator" collection. Most tests start the server by hand through ServerRun, with this test
 * process as its parent, and call it over remoting IPC. They cover SICL open and close, identity
 * queries, session cleanup and locking, the test-mode bus look-ups and log, and the server's exit
 * when its parent ends. The last test lets IORemoteClientFactory start the server itself and runs
 * a VISA identify through the client it returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Agilent.ACE2.Shared;
using Agilent.ACE2.Shared.Discovery;
using Agilent.TMFramework.Connectivity.IOServer;
using Xunit;

namespace RemoteIo.Tests
{
    [Collection("simulator")]
    public class RemoteIoTests
    {
        /// <summary>
        /// This process's id is passed as the parent, so hand-started servers keep running for the
        /// whole test.
        /// </summary>
        private static readonly int Me = Process.GetCurrentProcess().Id;

        [Fact]
        public void StartedByHand_OpensTheLanInstrumentAndReadsItsIdn()
        {
            using (var run = new ServerRun(Me))
            {
                Assert.True(run.Remote.Ready());
                // A successful open returns a positive session id.
                int id = run.Remote.SiclOpen("lan[127.0.0.1]:inst0");
                Assert.True(id > 0);
                Assert.Equal(0, run.Remote.SiclClose(id));

                string idn;
                Assert.Equal(0, run.Remote.GetIdnString("lan;vxi11[127.0.0.1]:inst0", 1000, 2000, out idn));
                // GetIdnString returns 0 and the simulator's identity string, which begins with
                // its manufacturer and model fields.
                Assert.StartsWith("VISA-STANDIN,INSTRUMENT-SIMULATOR,", idn);

                // No name part: SICL refuses the address, the server reports its error and keeps serving.
                Assert.Equal(3, run.Remote.GetIdnString("lan[127.0.0.1]", 1000, 2000, out idn));
                // The code returned by the failed call is turned into its message text.
                Assert.Equal("Bad address", run.Remote.SiclIgeterrstr(3));
                Assert.True(run.Remote.Ready());
            }
        }

        [Fact]
        public void GetIdnString_ClosesItsSessionAndReportsALockedDeviceAsLocked()
        {
            using (var run = new ServerRun(Me))
            {
                string idn;
                // If any call left its session open, the calls past the 64th would fail.
                for (int i = 0; i < 70; i++)   // more than the SICL stand-in's 64 sessions
                {
                    Assert.Equal(0, run.Remote.GetIdnString("lan[127.0.0.1]:inst0", 1000, 2000, out idn));
                }

                // While another session holds the lock, GetIdnString returns 11; once that session
                // unlocks, the same call returns 0.
                int holder = run.Remote.SiclOpen("lan[127.0.0.1]:inst0");
                Assert.Equal(0, run.Remote.SiclIlock(holder));
                Assert.Equal(11, run.Remote.GetIdnString("lan[127.0.0.1]:inst0", 200, 2000, out idn));
                Assert.Equal(0, run.Remote.SiclIunlock(holder));
                Assert.Equal(0, run.Remote.GetIdnString("lan[127.0.0.1]:inst0", 200, 2000, out idn));
                run.Remote.SiclClose(holder);
            }
        }

        [Fact]
        public void ParentExits_ServerExits()
        {
            // A sleep process stands in as a parent that lives long enough; killing it must end
            // the server.
            using (Process parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            using (var run = new ServerRun(parent.Id))
            {
                Assert.True(run.Remote.Ready());
                // While the parent is alive, the server must still be running after 500 ms.
                Assert.False(run.Server.WaitForExit(500));
                parent.Kill();
                parent.WaitForExit();
                // Main returns at once; Mono's shutdown may then wait out a parked thread-pool worker (up to 60 s).
                Assert.True(run.Server.WaitForExit(90000));
            }
        }

        [Fact]
        public void TestMode_AnswersTheBusLookUpsAndLogs()
        {
            // A unique ProgramData folder lets the test find the server's log and delete it
            // afterwards.
            string programData = Path.Combine(Path.GetTempPath(), "RemoteIoTests_" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var run = new ServerRun(Me, "True", programData))   // the 3 arguments part 001 passes
                {
                    int controller;
                    // In this mode, GPIBSearchInitialize reports 21 as the controller address.
                    Assert.True(run.Remote.GPIBSearchInitialize(1, out controller));
                    Assert.Equal(21, controller);
                    Assert.True(run.Remote.GPIBDevFound(1, 21, 10, -1));
                    Assert.True(run.Remote.GPIBDevFound(1, 21, 11, 0));
                    Assert.False(run.Remote.GPIBDevFound(1, 21, 11, -1));
                    Assert.True(run.Remote.VXIDevFound(0, 24));
                    Assert.False(run.Remote.VXIDevFound(0, 25));

                    // The first USB request, bytes 31 and 1, must come back with 12, 5 and 1 in
                    // bytes 2 to 4.
                    byte[] find = new byte[64];
                    find[0] = 31; find[1] = 1;
                    Assert.Equal(0, run.Remote.USBFindDevice(1, ref find));
                    Assert.Equal(new byte[] { 12, 5, 1 }, find.Skip(2).Take(3).ToArray());
                    find = new byte[64];
                    // The second request, kind 32, carries 5 and 1 at bytes 3 and 4, the values
                    // from the first reply. It receives the device's 22-character address starting
                    // at byte 5.
                    find[0] = 32; find[1] = 1; find[3] = 5; find[4] = 1;
                    Assert.Equal(0, run.Remote.USBFindDevice(1, ref find));
                    Assert.Equal("1234::5678::testDevice", Encoding.ASCII.GetString(find, 5, 22));
                    // Repeating the request returns 20 because the single test device was already
                    // handed out.
                    Assert.Equal(20, run.Remote.USBFindDevice(1, ref find));   // the one device was taken

                    Assert.Equal(1, run.Remote.SiclOpen("lan[127.0.0.3]"));     // no name part: no crash

                    // The log name contains the server's process id and is searched in all
                    // subfolders; Single requires exactly one match.
                    string log = Directory.GetFiles(programData, "IoServerLog_" + run.Server.Id + ".log", SearchOption.AllDirectories).Single();
                    // FileShare.ReadWrite lets the test read the log while the running server
                    // still has it open for writing.
                    using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        Assert.Contains("TestSiclOpen(lan[127.0.0.3])", reader.ReadToEnd());
                    }
                }
            }
            finally
            {
                if (Directory.Exists(programData))
                {
                    Directory.Delete(programData, true);
                }
            }
        }

        [Fact]
        public void StartedByTheRemoteClientFactory_IdnQueryGoesThroughIt()
        {
            // IORemoteClient starts "JalriLin.exe", which Mono looks up on PATH.
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string path = Environment.GetEnvironmentVariable("PATH");
            // The child started by the factory inherits this process's PATH; the folder is
            // prepended only once across runs.
            if (!path.Split(Path.PathSeparator).Contains(dir))
            {
                Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            }

            var factory = new IORemoteClientFactory(null);
            var client = factory.GetRemoteAgilentVisaClient();
            try
            {
                // A non-null RemoteLibraryObject shows the factory connected to the server it
                // started.
                Assert.NotNull(((IORemoteClient)client).RemoteLibraryObject);
                int rm, vi;
                Assert.Equal(0, client.ViOpenDefaultRM(out rm));
                // VisaInstrument is the resource that VISA_SIM_RESOURCES maps to the simulator's
                // port.
                Assert.Equal(0, client.ViOpen(rm, SimulatorFixture.VisaInstrument, 0, 0, out vi));
                var data = new DeviceIdentifyingData();
                data.ReadAndParseIdnStringData(client, vi, SimulatorFixture.VisaInstrument);
                client.ViClose(vi);
                client.ViClose(rm);
                // An empty FailedReason means the identity reply was read and split into its
                // fields.
                Assert.Equal("", data.FailedReason);
                Assert.Equal("VISA-STANDIN", data.Manufacturer);
                Assert.Equal("INSTRUMENT-SIMULATOR", data.ModelNumber);
            }
            finally
            {
                // The client is handed back first; the IPC socket file that the ended server
                // leaves is then deleted by its port name.
                factory.UngetRemoteClient(client);
                ServerRun.DeleteIpcPort(((IORemoteClient)client).PortName);
            }
        }
    }
}
