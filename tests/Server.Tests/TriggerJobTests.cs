using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Agents.Tests;
using Agilent.Tlo.Kf.Comm;
using Xunit;
using static Agents.Tests.ServerRun;

namespace Server.Tests
{
    /// <summary>
    /// The trigger job on a chassis with two trigger buses, described in the common application-data PXI folder (under
    /// Mono /usr/share, so as root; the files there before are put back), whose trigger manager is the stand-in library
    /// registered for its vendor and model.
    /// </summary>
    [Collection("Server")]
    public class TriggerJobTests
    {
        [Fact]
        public void LinesAreReservedAndRoutedAndThePersistentConfigurationIsRestoredAfterARestart()
        {
            string pxi = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight", "Keysight IO Libraries", "PXI");
            string[] files = { Path.Combine(pxi, "ChassisNumberInfo.xml"), Path.Combine(pxi, "staticPxiTrigData.xml") };
            // Each entry holds the file's bytes, or null when it was absent, so the finally block
            // knows whether to restore or delete it.
            byte[][] before = files.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
            // The folder may not exist yet, and Save needs it.
            Directory.CreateDirectory(pxi);
            try
            {
                using (var server = new ServerRun())
                {
                    // The persistent trigger file is removed so that its existence after the
                    // update shows the server wrote it.
                    File.Delete(files[1]);
                    // The attributes drive the later asserts: buses "1,2", one slot group per bus
                    // split at ';' (bus 2 gets 4,5,6), and 8 trigger lines, so each bus reports 8
                    // reservation flags.
                    new XElement("Chassis_Root", new XElement("Chassis", new XAttribute("Chassis_Num", 1), new XAttribute("Vendor", "ACME"),
                        new XAttribute("Model", "C20"), new XAttribute("Serial_Num", "S1"), new XAttribute("PCI_Bus1", 3), new XAttribute("TrigBusList", "1,2"),
                        new XAttribute("TrigSlotList", "1,2,3;4,5,6"), new XAttribute("NumOfTrigLines", "8"))).Save(files[0]);
                    // The registry key path names the chassis Vendor and Model from the XML, and
                    // the library is loaded from the test output folder.
                    server.SeedRegistry(@"SOFTWARE\PXISA\Services\Trigger Managers\ACME\C20", Value("Version", 65536),
                        Value("Library", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libpxiTrigMgr.so")));
                    // Set before Start so that Mono inside the server process resolves file paths
                    // without regard to case or separator style.
                    server.Environment["MONO_IOMAP"] = "all";
                    server.Start();

                    ArgMap read = server.Call("Ace-GetTriggerInformation", new ArgMap { { "ChassisNumber", 1 } });
                    Assert.Equal(string.Empty, read.GetString("TriggerMgrAPIErrorString"));
                    ArgMap[] buses = read.GetArgList("TriggerInformation").Cast<ArgMap>().ToArray();
                    // The buses come back in the order of TrigBusList.
                    Assert.Equal(new[] { 1, 2 }, buses.Select(b => b.GetInt("TriggerBus", 0)));
                    Assert.Equal(new[] { 4, 5, 6 }, buses[1].GetArgList("TriggerSlotList").Cast<int>());
                    Assert.All(buses, b => Assert.Equal(Enumerable.Repeat(false, 8), b.GetArgList("ReservedLines").Cast<bool>()));

                    // Line 3 reserved on both buses; on bus 2 it is driven from bus 1.
                    foreach (ArgMap bus in buses)
                    {
                        // The lists read from the server are changed in place and the whole bus
                        // list is sent back. The index is zero-based, so 3 is the fourth of the 8
                        // lines.
                        bus.GetArgList("ReservedLines")[3] = true;
                        bus.GetArgList("ClientLabels")[3] = "Keysight_Persistent";
                    }
                    buses[1].GetArgList("RoutingSrcBuses")[3] = 1;
                    buses[1].GetArgList("RoutingSrcLines")[3] = 3;
                    ArgMap updated = server.Call("Ace-UpdateTriggerInformation", new ArgMap { { "ChassisNumber", 1 }, { "TriggerInformation", new ArgList(buses) } });
                    Assert.Equal(string.Empty, updated.GetString("TriggerMgrAPIErrorString"));
                    AssertLine3ReservedAndRouted(server.Call("Ace-GetTriggerInformation", new ArgMap { { "ChassisNumber", 1 } }));
                    // The update has written the persistent trigger file that was deleted before
                    // Start.
                    Assert.True(File.Exists(files[1]));

                    server.Kill();
                    server.Start();
                    // The same state after the restart must have come from that persistent file or
                    // another store, not from memory.
                    AssertLine3ReservedAndRouted(server.Call("Ace-GetTriggerInformation", new ArgMap { { "ChassisNumber", 1 } }));

                    // Chassis 9 is not in the XML, so the server answers with an error string and
                    // an empty bus list.
                    ArgMap unknown = server.Call("Ace-GetTriggerInformation", new ArgMap { { "ChassisNumber", 9 } });
                    Assert.Equal("Invalid parameter", unknown.GetString("TriggerMgrAPIErrorString"));
                    Assert.Empty(unknown.GetArgList("TriggerInformation"));
                }
            }
            finally
            {
                // Runs even when the test fails, so the host's PXI files are left as they were.
                for (int i = 0; i < files.Length; i++)
                {
                    if (before[i] != null)
                        File.WriteAllBytes(files[i], before[i]);
                    else
                        File.Delete(files[i]);
                }
            }
        }

        private static void AssertLine3ReservedAndRouted(ArgMap read)
        {
            Assert.Equal(string.Empty, read.GetString("TriggerMgrAPIErrorString"));
            ArgMap[] buses = read.GetArgList("TriggerInformation").Cast<ArgMap>().ToArray();
            Assert.All(buses, b => Assert.Equal(new[] { 3 }, b.GetArgList("ReservedLines").Cast<bool>().Select((r, line) => r ? line : -1).Where(line => line >= 0)));
            Assert.All(buses, b => Assert.Equal("Keysight_Persistent", b.GetArgList("ClientLabels")[3]));
            Assert.Equal(new[] { 0, 1 }, buses.Select(b => b.GetArgList("RoutingSrcBuses").Cast<int>().ElementAt(3)));
        }
    }
}
