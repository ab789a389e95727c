using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Agilent.Tlo.Kf.Comm;
using Xunit;
using static Agents.Tests.ServerRun;

namespace Agents.Tests
{
    /// <summary>The server's VISA calls through part 005, and the PXI and VXI-11 server agents' file watchers.</summary>
    [Collection("Server")]
    public class ServerFileWatchAndRemoteIoTests
    {
        const string Iols = @"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion";

        [Fact]
        public void AUsbInstrumentIsIdentifiedThroughTheRemoteIoServerChild()
        {
            // JalriLin.exe beside the server logs its calls (verbosity from AgDebugSettings.xml beside it) below ProgramData.
            string debugSettings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgDebugSettings.xml");
            File.WriteAllText(debugSettings, "<AgDebugSettings><JalriLin Verbosity=\"1\" /></AgDebugSettings>");
            int scpiPort = FreeTcpPort();
            Process instrument = StartInstrument(scpiPort);
            try
            {
                using (var server = new ServerRun())
                {
                    string usb = "USB0::0x0957::0x1234::MY001::0::INSTR";
                    server.Environment["VISA_SIM_RESOURCES"] = usb + "=" + scpiPort;
                    server.Environment["ProgramData"] = server.Folder;
                    server.SeedRegistry(Iols + @"\UsbDevicePnPInfo\dev1", Value("VendorID", "2391"), Value("ProductID", "4660"), Value("SerialNumber", "MY001"));
                    server.Start();

                    server.WaitFor(() => server.Device(usb), d => d != null && d.GetString("Model", "") == "INSTRUMENT-SIMULATOR", "the USB instrument is identified");
                    string[] logs = Directory.GetFiles(server.Folder, "IoServerLog_*.log", SearchOption.AllDirectories);
                    Assert.Contains(logs.Select(File.ReadAllText), l => l.Contains("ViOpen(") && l.Contains(usb));
                }
            }
            finally
            {
                File.Delete(debugSettings);
                Stop(instrument);
            }
        }

        [Fact]
        public void APxiModuleAddedToTheIniFileAppearsWithoutARescan()
        {
            using (var server = new ServerRun())
            {
                string ini = Path.Combine(server.Environment["windir"], "agPXICfg.ini");
                string[] chassis =
                {
                    "[Version]", "ChassisCount=1",
                    "[Chassis1]", "chassisNumber=1", "chassisType=1", "modelString=M9019A", "vendorString=Keysight Technologies",
                    "serialNumber=CH001", "slotList=1,2,3",
                };
                File.WriteAllLines(ini, chassis);
                server.Start();
                Assert.DoesNotContain(server.Devices(), d => d.GetString("Model", "") == "M9021A");

                File.WriteAllLines(ini, chassis.Concat(new[]
                {
                    "[PxiDevice0]", "busNumber=5", "devNumber=0", "funcNumber=0", "intfNumber=0", "chassisNumber=1", "slotNumber=2",
                    "manufName=Keysight Technologies", "modelName=M9021A",
                }));
                server.WaitFor(() => server.Devices(), d => d.Any(m => m.GetString("VisaAddress", "") == "PXI5::0::0::INSTR"), "the added module appears");
            }
        }

        [Fact]
        public void DeletingTheLanServerDriverRemovesItsInterfacesWithoutARescan()
        {
            using (var server = new ServerRun())
            {
                server.Environment["MONO_IOMAP"] = "all";       // the agent looks for <BaseDir>\drivers\...
                string installDir = Path.Combine(server.Folder, "iols");
                string driver = Path.Combine(installDir, "drivers", "AgilentLan488Server32.dll");
                Directory.CreateDirectory(Path.GetDirectoryName(driver));
                File.WriteAllText(driver, string.Empty);
                server.SeedRegistry(Iols, Value("BaseDir", installDir));
                server.SeedRegistry(Iols + @"\PARAMS");
                server.Start();
                Assert.Contains("gpib0", SiclInterfaceIds(server));

                File.Delete(driver);
                server.WaitFor(() => SiclInterfaceIds(server), ids => !ids.Contains("gpib0") && !ids.Contains("inst0"), "the server's interfaces are removed");
            }
        }

        static string[] SiclInterfaceIds(ServerRun server)
        {
            return server.Call("Ace-GetUsedInterfaceids").GetArgList("SiclInterfaceIds").Cast<string>().ToArray();
        }
    }
}
