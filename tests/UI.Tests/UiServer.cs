/*
 * Starts a simulated LAN instrument and the discovery server under mono, each in its own process,
 * for the UI tests. The server reads all of its inputs from a temporary folder made for this
 * fixture. The constructor writes those files and the settings. It then takes the simulator's port
 * from the simulator's first output line and passes it to the server through an environment
 * variable. It blocks until the server reports that its first scan is done, and only then builds
 * the event aggregator, container, service module and model. Dispose kills both processes and
 * removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ACE2_UI.Infrastructure;
using ACE2_UI.Model;
using ACE2_UI.Services;
using Agilent.ACE2.Shared;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Unity;
using Xunit;

namespace UI.Tests
{
    /// <summary>
    /// The discovery server as its README starts it (`mono AceServer.exe settings.ini`, every file in a temporary
    /// folder, a free bus port), the simulated LAN instrument it reaches as TCPIP0::127.0.0.1::inst0::INSTR, and part
    /// 002's service and model built the way the UI's bootstrapper builds them (the service with new).
    /// </summary>
    public sealed class UiServer : IDisposable
    {
        /// <summary>
        /// The same name goes into the server's settings file and into Config.DiscoveryServiceName,
        /// so the server and the client agree on it.
        /// </summary>
        public const string ServiceName = "AceDiscoveryService";
        private readonly Process _simulator;
        private readonly Process _server;

        public UiServer()
        {
            // The "N" format gives 32 hex digits with no dashes, so each fixture gets a folder of
            // its own.
            Folder = Path.Combine(Path.GetTempPath(), "ui-tests-" + Guid.NewGuid().ToString("N"));
            // The PXI folder must exist before the two chassis XML files are saved into it. The
            // settings also point PxiConfigBranch, ChassisDeletePath and ChassisRenumberPath at
            // it.
            Directory.CreateDirectory(Path.Combine(Folder, "PXI"));
            // IolsUpdateWebUrl names this feed. It lists IO 9.1.0, while the settings give 9.0.0
            // as the installed version.
            File.WriteAllText(Path.Combine(Folder, "versions.xml"),
                "<Updates><Download name=\"IO\" version=\"9.1.0\" frameworkVersion=\"4.8\"><DownloadUrl>http://127.0.0.1/io</DownloadUrl>" +
                "<ReadmeUrl>http://127.0.0.1/readme</ReadmeUrl></Download></Updates>");
            File.WriteAllText(Path.Combine(Folder, "drivers.xml"),
                "<Drivers><Driver id=\"AcmeDmm\" version=\"2.5.0\"><Type>IVI-COM</Type><Url>http://127.0.0.1/acmedmm</Url>" +
                "<Description>Acme DMM driver</Description><SupportedInstrumentModels>M7,M8</SupportedInstrumentModels></Driver></Drivers>");
            // The server gets this folder as windir (set below), and this is where agPXICfg.ini is
            // written.
            string windows = Path.Combine(Folder, "windows");
            Directory.CreateDirectory(windows);
            // Two chassis: chassis 1 has slots 1 to 3 on bus 3 and is deletable; chassis 2 has
            // slots 1 to 2 on bus 7 and has parent 1. The vendor, model, serial and bus numbers
            // match the two XML files below.
            File.WriteAllLines(Path.Combine(windows, "agPXICfg.ini"), new[]
            {
                "[Version]", "ChassisCount=2",
                "[Chassis1]", "chassisNumber=1", "chassisType=1", "modelString=C18", "vendorString=ACME", "serialNumber=S1",
                "slotList=1,2,3", "pciBusNumberList=3", "deletable=1",
                "[Chassis2]", "chassisNumber=2", "chassisType=1", "modelString=C9", "vendorString=ACME", "serialNumber=S2",
                "slotList=1,2", "pciBusNumberList=7", "parent=1",
            });
            new XElement("Chassis_Root",
                new XElement("Chassis", new XAttribute("Chassis_Num", 1), new XAttribute("Vendor", "ACME"), new XAttribute("Model", "C18"), new XAttribute("Serial_Num", "S1"),
                    new XAttribute("PCI_Bus1", 3), new XAttribute("TrigBusList", "1"), new XAttribute("NumOfTrigLines", "8")),
                new XElement("Chassis", new XAttribute("Chassis_Num", 2), new XAttribute("Vendor", "ACME"), new XAttribute("Model", "C9"), new XAttribute("Serial_Num", "S2"),
                    new XAttribute("PCI_Bus1", 7), new XAttribute("TrigBusList", "1"), new XAttribute("NumOfTrigLines", "8"))).Save(ChassisNumbersFile);
            new XElement("Pxi1Chassis",
                new XElement("Chassis", new XAttribute("Vendor", "ACME"), new XAttribute("Model", "C18"), new XElement("Pxi", new XElement("Bridge", new XAttribute("BusNumber", 3)))),
                new XElement("Chassis", new XAttribute("Vendor", "ACME"), new XAttribute("Model", "C9"), new XElement("Pxi", new XElement("Bridge", new XAttribute("BusNumber", 7))))).Save(ChassisModulesFile);
            // This port becomes BusPort in the settings and, later, CommMgr.Port, so the client
            // and the server meet on it.
            int port = FreePort();
            string settings = Path.Combine(Folder, "AceServer.ini");
            // The trailing empty string makes the joined text end with a newline after the last
            // setting.
            File.WriteAllText(settings, string.Join("\n", "[Server]", "ServiceName=" + ServiceName, "BusPort=" + port,
                "DataStorePath=config.sqlite", "LogFile=server.log", "PxiConfigBranch=PXI", "ChassisDeletePath=PXI", "ChassisRenumberPath=PXI",
                "IolsUpdateWebUrl=versions.xml", "IolsInstalledVersion=9.0.0", "DriverUpdateWebUrl=drivers.xml", ""));

            // The simulator's port is not known in advance, so it is read back from the
            // simulator's output. The path is quoted so that a base directory with spaces stays
            // one argument.
            _simulator = Process.Start(new ProcessStartInfo("mono", Quote(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstrumentSimulator.exe")) + " 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // This blocks until the simulator prints its first line. The port is the text after
            // the last colon; for example, "...:5025" gives 5025.
            string line = _simulator.StandardOutput.ReadLine();
            int instrumentPort = int.Parse(line.Substring(line.LastIndexOf(':') + 1));

            var start = new ProcessStartInfo("mono", Quote(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AceServer.exe")) + " " + Quote(settings))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Mono keeps its emulated registry under this path. Pointing it inside Folder means
            // the server's registry writes are deleted along with the folder.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            start.EnvironmentVariables["windir"] = windows;
            start.EnvironmentVariables["ACE_GPIB_NI488_BOARDS"] = "0,3,0,1";
            // The value has the form "resource=port" and maps the LAN instrument name to the
            // simulator's port.
            start.EnvironmentVariables["VISA_SIM_RESOURCES"] = "TCPIP0::127.0.0.1::inst0::INSTR=" + instrumentPort;
            var ready = new ManualResetEventSlim();
            _server = Process.Start(start);
            // The handlers are attached before BeginOutputReadLine, so no early line is missed.
            // The first line starting with "First scan done" releases the wait below.
            _server.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("First scan done")) ready.Set(); };
            // Stderr is redirected and read asynchronously but thrown away, which keeps its pipe
            // drained.
            _server.ErrorDataReceived += (s, e) => { };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            // The wait is 90 s. A constructor that throws gives xUnit no instance to dispose, so
            // Dispose is called here first to kill both processes and remove the folder.
            if (!ready.Wait(90000))
            {
                Dispose();
                throw new TimeoutException("The server did not finish its first scan");
            }

            // This static port is set before the client objects are built, so they talk to the
            // server's bus port.
            CommMgr.Port = port;
            // Built off the test thread, so that no synchronization context is captured and UIThread subscribers run
            // on the publishing thread, as they would on the UI thread.
            Events = Task.Run(() => new EventAggregator()).Result;
            Container = new UnityContainer();
            Config = new AceAppConfig { DiscoveryServiceName = ServiceName };
            // The service module is created with new and then registered as an instance, so later
            // resolutions from the container return this same object. Config and Events must exist
            // first, and Model needs Api.
            Api = new Ace2ApiServiceModule(Config, Events, Container);
            Container.RegisterInstance(Api);
            Model = new UiModel(Events, Api);
            // As the UI's bootstrapper does once its modules are loaded.
            new ServerSession(Api, Events).Start();
        }

        /// <summary>
        /// This is the temporary root that holds every file written above; Dispose deletes it.
        /// </summary>
        public string Folder { get; private set; }

        /// <summary>The chassis numbers file the server's renumbering and deletion edit.</summary>
        public string ChassisNumbersFile
        {
            get { return Path.Combine(Folder, "PXI", "ChassisNumberInfo.xml"); }
        }

        /// <summary>The chassis description file the server's deletion edits.</summary>
        public string ChassisModulesFile
        {
            get { return Path.Combine(Folder, "PXI", "Pxi1Chassis.xml"); }
        }
        public IEventAggregator Events { get; private set; }
        public IUnityContainer Container { get; private set; }
        public AceAppConfig Config { get; private set; }
        public Ace2ApiServiceModule Api { get; private set; }
        public UiModel Model { get; private set; }

        public void Dispose()
        {
            // The server is stopped before the simulator. Waiting for each process to exit means
            // neither still holds files in the folder when the delete runs.
            foreach (Process process in new[] { _server, _simulator })
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            try
            {
                // The delete is recursive. An IOException, such as a file still in use, is
                // swallowed so that teardown does not fail the run.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Waits up to 30 s for the condition.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // The condition runs on the calling thread every 100 ms. If it is already true, the
            // method returns at once. It returns false only when the condition is still false
            // after more than 30 000 ms.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 30000)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        private static string Quote(string path)
        {
            // Quoting keeps a path with spaces as a single command-line argument for mono.
            return "\"" + path + "\"";
        }

        private static int FreePort()
        {
            // Port 0 asks the OS for any free loopback port. The listener is stopped after the
            // port is read so that the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// Tests marked [Collection("UiServer")] share one UiServer. xUnit creates it before the first
    /// of those tests, disposes it after the last, and runs that collection's tests one at a time.
    /// </summary>
    [CollectionDefinition("UiServer")]
    public class UiServerCollection : ICollectionFixture<UiServer>
    {
    }
}
