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
    }
}
