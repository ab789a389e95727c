/*
 * Checks that state held by the server survives a kill and restart: a VISA alias together with a
 * manually added LAN device, and instrument favorite settings. Each test changes state through
 * server calls, kills the process, starts it again on the same ServerRun, then reads the state
 * back. The alias test runs a simulated instrument on a free TCP port, and ServerJobTests helpers
 * add and find the device.
 */
using System.Diagnostics;
using Agents.Tests;
using Agilent.Tlo.Kf.Comm;
using Xunit;
using static Agents.Tests.ServerRun;

namespace Server.Tests
{
    [Collection("Server")]
    public class ServerRestartTests
    {
        [Fact]
        public void AliasesAndDevicesAreKeptInTheStoreAcrossARestart()
        {
            int port = FreeTcpPort();
            // The instrument process is stopped in the finally block, so it ends even when an
            // assertion fails.
            Process instrument = StartInstrument(port);
            try
            {
                using (var server = new ServerRun())
                {
                    // This is set before Start so the server process receives the mapping from the
                    // VISA address to the instrument's port.
                    server.Environment["VISA_SIM_RESOURCES"] = "TCPIP0::127.0.0.1::inst0::INSTR=" + port;
                    server.Start();
                    server.Call("Ace-AddOrUpdateVisaAlias", new ArgMap { { "AliasName", "Scope" }, { "AliasVisaId", "TCPIP0::127.0.0.1::inst0::INSTR" } });
                    string id = ServerJobTests.AddManually(server, "LAN instrument", ServerJobTests.LanInstrumentParameters(server, "127.0.0.1", "inst0"));

                    // The process is killed rather than shut down cleanly, so whatever is read
                    // back after Start must already have been stored while the server ran.
                    server.Kill();
                    server.Start();

                    Assert.Equal("TCPIP0::127.0.0.1::inst0::INSTR", server.Call("Ace-GetVisaAliases", new ArgMap()).GetArgMap("AliasVisaAliases").GetString("Scope"));
                    ArgMap device = ServerJobTests.Device(server.Call("ACE-ConfigurationSnapshot", new ArgMap()), id);
                    Assert.NotNull(device);
                    Assert.Equal("TCPIP0::127.0.0.1::inst0::INSTR", device.GetString("VisaAddress"));
                    // The device snapshot lists the alias added before the restart as its only
                    // alias.
                    Assert.Equal(new ArgList { "Scope" }, device.GetArgList("VisaAliases"));

                    // A kept alias deleted after the restart stays deleted.
                    server.Call("Ace-DeleteVisaAlias", new ArgMap { { "AliasName", "Scope" } });
                    // A second restart shows that the deletion was stored as well, not only the
                    // addition.
                    server.Kill();
                    server.Start();
                    Assert.False(server.Call("Ace-GetVisaAliases", new ArgMap()).GetArgMap("AliasVisaAliases").ContainsKey("Scope"));
                }
            }
            finally
            {
                Stop(instrument);
            }
        }

        [Fact]
        public void FavoriteSettingsAreKeptAcrossARestart()
        {
            using (var server = new ServerRun())
            {
                server.Start();
                server.Call("Ace-ChangeInstrumentFavoriteSetting", new ArgMap { { "UniqueInstrumentIdentity", "ACME-M7-SN1" }, { "InstrumentFavoriteSetting", "Enabled" } });
                server.Call("Ace-ChangeInstrumentFavoriteSetting", new ArgMap { { "UniqueInstrumentIdentity", "ACME-M7-SN2" }, { "InstrumentFavoriteSetting", "Disabled" } });

                server.Kill();
                server.Start();

                // The stored setting is read back under other words than it was written with:
                // Enabled comes back as "USER", and Disabled as "SYSTEM".
                Assert.Equal("USER", server.Call("Ace-GetInstrumentFavoriteSetting", new ArgMap { { "UniqueInstrumentIdentity", "ACME-M7-SN1" } }).GetString("InstrumentFavoriteSetting"));
                Assert.Equal("SYSTEM", server.Call("Ace-GetInstrumentFavoriteSetting", new ArgMap { { "UniqueInstrumentIdentity", "ACME-M7-SN2" } }).GetString("InstrumentFavoriteSetting"));
            }
        }
    }
}
