/*
 * Runs the GPIB agents against a started server. Tests seed a GPIB-USB adapter in the registry or
 * an Ni488 board through ACE_GPIB_NI488_BOARDS. They then describe the bus listeners in
 * SICL_SIM_INTERFACES and the instruments VISA reaches in VISA_SIM_RESOURCES, all before Start,
 * with one simulator process answering for every instrument on a single TCP port. Results are read
 * back through the server's calls and polled with WaitFor, and the simulator is stopped in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Agilent.Tlo.Kf.Comm;
using Xunit;
using static Agents.Tests.ServerRun;

namespace Agents.Tests
{
    /// <summary>
    /// The GPIB agents' jobs from the server's start: the SICL stand-in simulates the interfaces and listeners of
    /// SICL_SIM_INTERFACES, the VISA stand-in reaches the same instruments for their identity.
    /// </summary>
    [Collection("Server")]
    public class GpibAgentTests
    {
        /// <summary>
        /// Root registry key under which the GPIB-USB adapter entry is seeded.
        /// </summary>
        const string Iols = @"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion";

        /// <summary>
        /// Seeds one GPIB-USB adapter, which the tests expect to become interface GPIB0; it has to
        /// run before server.Start.
        /// </summary>
        static void SeedGpibUsbAdapter(ServerRun server)
        {
            server.SeedRegistry(Iols + @"\GpibUsbPnpInfo\adapter1", Value("VendorID", 0x0957), Value("ProductID", 0x0718), Value("SerialNumber", "GU001"));
        }

        [Fact]
        public void GpibInstrumentsBehindAUsbAdapterAndAnNi488BoardAreVerifiedWithTheirIdentity()
        {
            using (var server = new ServerRun())
            {
                int port = FreeTcpPort();
                Process instrument = StartInstrument(port);
                try
                {
                    SeedGpibUsbAdapter(server);
                    // In the expectations below, this Ni488 board becomes GPIB1.
                    server.Environment["ACE_GPIB_NI488_BOARDS"] = "1,0";
                    // GPIB0 (the adapter) has listeners at 5 and 7/2, GPIB1 (the board) at 3; VISA would reach an
                    // instrument at GPIB0::9 too, but no listener is there on the bus.
                    server.Environment["SICL_SIM_INTERFACES"] = string.Format("gpib0,5={0};gpib0,7,2={0};gpib1,3={0}", port);
                    // Every instrument maps to the same simulator port; the "address=port" entries
                    // are joined by ';'.
                    server.Environment["VISA_SIM_RESOURCES"] = string.Format("GPIB0::5::INSTR={0};GPIB0::7::2::INSTR={0};GPIB0::9::INSTR={0};GPIB1::3::INSTR={0}", port);
                    server.Start();

                    // Only addresses with a listener on the simulated bus are expected, so
                    // GPIB0::9 is left out.
                    string[] found = { "GPIB0::5::INSTR", "GPIB0::7::2::INSTR", "GPIB1::3::INSTR" };
                    // All three instruments must be present and Verified in the same poll.
                    server.WaitFor(() => server.Devices(), d => found.All(a => d.Any(x => x.GetString("VisaAddress", "") == a && x.GetString("DisplayState", "") == "Verified")),
                        "the three GPIB instruments are found and verified");
                    Assert.All(found, a => Assert.Equal("INSTRUMENT-SIMULATOR", server.Device(a).GetString("Model")));
                    // VISA could reach GPIB0::9, but with no listener on the bus it must not be
                    // listed.
                    Assert.Null(server.Device("GPIB0::9::INSTR"));

                    // The adapter's own edit page tests the interface by hand.
                    var edit = new ArgMap { { "AgentName", "IoAgentGpibUsb" }, { "DeviceIdentifier", "USB/GPIB interface GPIB0" } };
                    // The edit parameters are fetched with the agent and the identifier, then
                    // stored back in the same map, so the verify call gets all three.
                    edit["DeviceParameters"] = server.Call("Ace-GetManualEditParameters", edit).GetArgMap("DeviceParameters");
                    Assert.Equal("Verified", server.Call("Ace-VerifyDeviceManually", edit).GetString("VerifyStatus", ""));
                }
                finally
                {
                    Stop(instrument);
                }
            }
        }

        [Fact]
        public void ADeletedNi488BoardInterfaceIsConfiguredAgainByTheBackgroundCheck()
        {
            using (var server = new ServerRun())
            {
                // Gives the Ni488 agent a board that becomes GPIB0.
                server.Environment["ACE_GPIB_NI488_BOARDS"] = "0,3,0,1";
                server.Start();

                // The agent's background process (every 10 s) finds the board in the kernel but not in the model and configures it anew.
                Func<string> id = () => server.Call("Ace-GetManualEditParameters", new ArgMap { { "AgentName", "IoAgentGpibNi488" },
                    { "DeviceIdentifier", "488.2 GPIB interface GPIB0" } }).GetArgMap("DeviceParameters").GetString("PersistentId", "");
                // id is called again on every WaitFor poll; the value taken before the deletion is
                // kept to tell the new interface apart.
                string deleted = id();
                server.Call("Ace-DeleteInstrument", new ArgMap { { "PersistentId", deleted } });
                // An empty id means the interface is not there yet, and the same id would mean it
                // was never deleted, so both cases keep WaitFor polling.
                server.WaitFor(id, now => now != "" && now != deleted, "the deleted board's interface is configured again");
            }
        }

        [Fact]
        public void AGpibInstrumentWhoseModelHasAMitigationIsAdvertised()
        {
            using (var server = new ServerRun())
            {
                int port = FreeTcpPort();
                Process instrument = StartInstrument(port);
                try
                {
                    // The instrument information names the simulator's model for the GPIB auto-poll mitigation.
                    using (var db = new SQLiteConnection("Data Source=" + Path.Combine(server.Folder, "InstrumentInfo.sqlite")))
                    {
                        // The database file is created in the server's folder before Start.
                        db.Open();
                        new SQLiteCommand("CREATE TABLE Mitigations(Key String PrimaryKey, MitigationId String, ParmName String, ParmValue String)", db).ExecuteNonQuery();
                        // The one row ties the mitigation GpibAutoPollDisable to ParmName Model
                        // with ParmValue INSTRUMENT-SIMULATOR, the model the simulator reports.
                        var insert = new SQLiteCommand("INSERT INTO Mitigations VALUES(@key, @id, @name, @value)", db);
                        insert.Parameters.AddWithValue("@key", "1");
                        insert.Parameters.AddWithValue("@id", "GpibAutoPollDisable");
                        insert.Parameters.AddWithValue("@name", "Model");
                        insert.Parameters.AddWithValue("@value", "INSTRUMENT-SIMULATOR");
                        insert.ExecuteNonQuery();
                    }
                    SeedGpibUsbAdapter(server);
                    // A single listener at address 5 on GPIB0, which VISA reaches on the same
                    // port.
                    server.Environment["SICL_SIM_INTERFACES"] = "gpib0,5=" + port;
                    server.Environment["VISA_SIM_RESOURCES"] = "GPIB0::5::INSTR=" + port;
                    server.Start();

                    // Polls until at least one announcement exists; Assert.Single then requires
                    // exactly one.
                    ArgList messages = server.WaitFor(() => server.Call("Ace-GetAdvertisementMessages").GetArgList("AgentAnnouncements"), m => m.Count > 0,
                        "the mitigated instrument is advertised");
                    ArgMap message = (ArgMap)Assert.Single(messages);
                    // The message id expected here differs from the mitigation id stored in the
                    // database. Its parameters are the model first, then the interface.
                    Assert.Equal("Mitigation_GpibAutoScanDisabled_Id", message.GetString("MessageId"));
                    Assert.Equal(new[] { "INSTRUMENT-SIMULATOR", "GPIB0" }, message.GetArgList("Parameters").Cast<string>());
                }
                finally
                {
                    Stop(instrument);
                }
            }
        }
    }
}
