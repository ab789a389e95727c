/*
 * Runs jobs against one server that ServerFixture starts for the whole class, together with a
 * simulated LAN instrument whose port reaches the server's VISA through VISA_SIM_RESOURCES. Tests
 * send "Ace-" jobs with ArgMap arguments and check the maps they return. The jobs cover VISA
 * aliases, manually verifying, adding and deleting a LAN instrument, favourite settings, VISA
 * options, PXI chassis XML files, used interface ids and LUs, and instrument-info updates.
 * AddManually subscribes to acknowledgments before sending its job, and WaitFor polls for changes
 * that land after a job returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Agilent.Tlo.Kf.Comm;
using Agents.Tests;
using Xunit;
using static Agents.Tests.ServerRun;

namespace Server.Tests
{
    /// <summary>
    /// One server (empty store, free port) for the jobs of this class, each job working on its own names, and the
    /// simulated LAN instrument its VISA reaches as TCPIP0::127.0.0.1::inst0::INSTR.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        internal readonly ServerRun Server = new ServerRun();
        private readonly Process _instrument;

        public ServerFixture()
        {
            // The instrument gets a free TCP port first, so the port can be placed in the server's
            // environment before Start.
            int port = FreeTcpPort();
            _instrument = StartInstrument(port);
            Server.Environment["VISA_SIM_RESOURCES"] = "TCPIP0::127.0.0.1::inst0::INSTR=" + port;
            // Both chassis settings name "PXI"; the chassis test writes its XML files into the PXI
            // folder under the server's folder.
            Server.Settings["ChassisRenumberPath"] = Server.Settings["ChassisDeletePath"] = "PXI";
            // Names the jump file that the instrument-info test writes into the server's folder.
            Server.Settings["InstrumentInformationUrl"] = "InstrumentInfoJump.json";
            try
            {
                Server.Start();
            }
            catch
            {
                // A constructor that throws leaves no object to dispose, so the server and
                // instrument are stopped here before the error is rethrown.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // The server is disposed before the instrument it talks to is stopped.
            Server.Dispose();
            Stop(_instrument);
        }
    }

    [Collection("Server")]
    public class ServerJobTests : IClassFixture<ServerFixture>
    {
        private readonly ServerRun _server;

        public ServerJobTests(ServerFixture fixture)
        {
            _server = fixture.Server;
        }

        internal static ArgMap LanInstrumentParameters(ServerRun server, string host, string remoteName)
        {
            // Takes the default parameters the TCP/IP agent offers for a "LAN instrument" and
            // fills in host and remote name.
            ArgMap parameters = server.Call("Ace-GetManualAddParameters", new ArgMap { { "AgentName", "IoAgentTcpip" }, { "DeviceIdentifier", "LAN instrument" } }).GetArgMap("DeviceParameters");
            parameters["TcpipHostName"] = host;
            parameters["TcpipRemoteName"] = remoteName;
            return parameters;
        }

        /// <summary>Adds the element as the user interface does and waits for the acknowledgment of its merge into the model.</summary>
        internal static string AddManually(ServerRun server, string deviceIdentifier, ArgMap parameters)
        {
            // A unique request id lets the handler ignore acknowledgments meant for other jobs.
            string ackId = Guid.NewGuid().ToString();
            string response = null;
            var acknowledged = new ManualResetEventSlim();
            SubscriberFunc onAck = (topic, payload) =>
            {
                if (payload.GetString("AckRequestId", null) == ackId)
                {
                    response = payload.GetString("AckResponse", null);
                    acknowledged.Set();
                }
            };
            // Subscribing before the call means an acknowledgment that arrives before Call returns
            // is not missed.
            CommMgr.instance.AddSubscriber("AceAcknowledgment", onAck);
            try
            {
                var args = new ArgMap
                {
                    { "AgentName", "IoAgentTcpip" },
                    { "DeviceIdentifier", deviceIdentifier },
                    { "DeviceParameters", parameters },
                    { "AcknowledgmentRequestParameters", new ArgMap { { "AckRequestId", ackId }, { "AckSuccessCode", "Ok" }, { "AckFailureCode", "Failed" }, { "AckIndeterminateCode", "Same" } } }
                };
                string id = server.Call("Ace-AddOrUpdateDeviceManually", args).GetString("PersistentId");
                // Waits up to 30 s for the acknowledgment after the job returns the new persistent
                // id.
                Assert.True(acknowledged.Wait(30000), "no acknowledgment");
                Assert.Equal("Ok", response);
                return id;
            }
            finally
            {
                // The subscriber is removed even when an assertion fails, so later tests do not
                // collect its callbacks.
                CommMgr.instance.RemoveSubscriber("AceAcknowledgment", onAck);
            }
        }

        internal static ArgMap Device(ArgMap snapshot, string persistentId)
        {
            // A snapshot without DeviceChanges counts as an empty list; the method returns null
            // when no device has that id.
            ArgList devices = snapshot.GetArgList("DeviceChanges", new ArgList());
            return devices.Cast<ArgMap>().FirstOrDefault(d => d.GetString("PersistentId") == persistentId);
        }

        [Fact]
        public void VisaAliasIsAddedListedAndDeletedAndOneWithoutANameIsRefused()
        {
            _server.Call("Ace-AddOrUpdateVisaAlias", new ArgMap { { "AliasName", "MyDmm" }, { "AliasVisaId", "TCPIP0::127.0.0.1::inst7::INSTR" }, { "AliasSiclId", "lan[127.0.0.1]:inst7" } });
            // An empty alias name is refused with a BusException and must leave no entry behind.
            Assert.Throws<BusException>(() => _server.Call("Ace-AddOrUpdateVisaAlias", new ArgMap { { "AliasName", "" }, { "AliasVisaId", "TCPIP0::127.0.0.1::inst8::INSTR" } }));

            ArgMap aliases = _server.Call("Ace-GetVisaAliases", new ArgMap());
            Assert.Equal("TCPIP0::127.0.0.1::inst7::INSTR", aliases.GetArgMap("AliasVisaAliases").GetString("MyDmm"));
            Assert.Equal("lan[127.0.0.1]:inst7", aliases.GetArgMap("AliasSiclAliases").GetString("MyDmm"));
            Assert.False(aliases.GetArgMap("AliasVisaAliases").ContainsKey(""));

            _server.Call("Ace-DeleteVisaAlias", new ArgMap { { "AliasName", "MyDmm" } });
            Assert.False(_server.Call("Ace-GetVisaAliases", new ArgMap()).GetArgMap("AliasVisaAliases").ContainsKey("MyDmm"));
        }

        [Fact]
        public void LanInstrumentAddedByHandIsVerifiedAndDeleted()
        {
            ArgMap parameters = LanInstrumentParameters(_server, "127.0.0.1", "inst0");
            ArgMap verified = _server.Call("Ace-VerifyDeviceManually", new ArgMap { { "AgentName", "IoAgentTcpip" }, { "DeviceIdentifier", "LAN instrument" }, { "DeviceParameters", parameters } });
            Assert.Equal("Verified", verified.GetString("VerifyStatus"));
            Assert.StartsWith("VISA-STANDIN,INSTRUMENT-SIMULATOR", verified.GetString("VerifyIdentity"));

            string id = AddManually(_server, "LAN instrument", parameters);
            // A device added by hand appears in the snapshot as statically defined, with its VISA
            // address built from host and remote name.
            ArgMap device = Device(_server.Call("ACE-ConfigurationSnapshot", new ArgMap()), id);
            Assert.Equal("TCPIP0::127.0.0.1::inst0::INSTR", device.GetString("VisaAddress"));
            Assert.Equal("Snapshot", device.GetString("Action"));
            Assert.True(device.GetBool("StaticallyDefined", false));

            _server.Call("Ace-DeleteInstrument", new ArgMap { { "PersistentId", id } });
            // Deletion takes effect after the job returns, so the test polls snapshots until the
            // device is gone.
            Assert.True(WaitFor(() => Device(_server.Call("ACE-ConfigurationSnapshot", new ArgMap()), id) == null));
        }

        [Fact]
        public void FavouriteSettingIsChanged()
        {
            ArgMap before = _server.Call("Ace-GetInstrumentFavoriteSetting", new ArgMap { { "UniqueInstrumentIdentity", "ACME-M7-SN42" } });
            // An identity that has never been set reports "NA".
            Assert.Equal("NA", before.GetString("InstrumentFavoriteSetting"));

            ArgMap changed = _server.Call("Ace-ChangeInstrumentFavoriteSetting", new ArgMap { { "UniqueInstrumentIdentity", "ACME-M7-SN42" }, { "InstrumentFavoriteSetting", "USER" } });

            Assert.Equal("USER", changed.GetString("InstrumentFavoriteSetting"));
            Assert.Equal("USER", _server.Call("Ace-GetInstrumentFavoriteSetting", new ArgMap { { "UniqueInstrumentIdentity", "ACME-M7-SN42" } }).GetString("InstrumentFavoriteSetting"));
        }

        [Fact]
        public void VisaOptionsAreReadAndUpdated()
        {
            ArgMap options = _server.Call("Ace-GetVisaOptions", new ArgMap());
            // DefaultLockWait starts out false; GetBool's default of true makes an absent key fail
            // this check.
            Assert.False(options.GetBool("DefaultLockWait", true));

            _server.Call("Ace-UpdateVisaOptions", new ArgMap { { "Logging", "DEBUGGER" }, { "DefaultLockWait", true }, { "UseLegacyPxiInstrFormat", false } });

            options = _server.Call("Ace-GetVisaOptions", new ArgMap());
            Assert.Equal("DEBUGGER", options.GetString("Logging"));
            Assert.True(options.GetBool("DefaultLockWait", false));
            Assert.False(options.GetBool("UseLegacyPxiInstrFormat", true));
        }

        [Fact]
        public void ChassisIsRenumberedAndDeletedInItsXmlFiles()
        {
            // Two chassis, numbered 1 and 2, sit on PCI buses 3 and 7; Pxi1Chassis.xml lists the
            // same models under bridges with those bus numbers.
            Directory.CreateDirectory(Path.Combine(_server.Folder, "PXI"));
            string numbers = Path.Combine(_server.Folder, "PXI", "ChassisNumberInfo.xml");
            string pxi1 = Path.Combine(_server.Folder, "PXI", "Pxi1Chassis.xml");
            new XElement("Chassis_Root",
                new XElement("Chassis", new XAttribute("Chassis_Num", 1), new XAttribute("Vendor", "ACME"), new XAttribute("Model", "C18"), new XAttribute("Serial_Num", "S1"),
                    new XAttribute("PCI_Bus1", 3), new XAttribute("TrigBusList", "1"), new XAttribute("NumOfTrigLines", "8")),
                new XElement("Chassis", new XAttribute("Chassis_Num", 2), new XAttribute("Vendor", "ACME"), new XAttribute("Model", "C9"), new XAttribute("Serial_Num", "S2"),
                    new XAttribute("PCI_Bus1", 7), new XAttribute("TrigBusList", "1"), new XAttribute("NumOfTrigLines", "8"))).Save(numbers);
            new XElement("Pxi1Chassis",
                new XElement("Chassis", new XAttribute("Vendor", "ACME"), new XAttribute("Model", "C18"), new XElement("Pxi", new XElement("Bridge", new XAttribute("BusNumber", 3)))),
                new XElement("Chassis", new XAttribute("Vendor", "ACME"), new XAttribute("Model", "C9"), new XElement("Pxi", new XElement("Bridge", new XAttribute("BusNumber", 7))))).Save(pxi1);

            _server.Call("Ace-RenumberChassis", new ArgMap { { "OldChassisNumber", 1 }, { "NewChassisNumber", 5 } });
            // Renumbering 5 to 2 is refused because number 2 is already used, and the file keeps
            // the numbers 5 and 2 in their original order.
            BusException taken = Assert.Throws<BusException>(() => _server.Call("Ace-RenumberChassis", new ArgMap { { "OldChassisNumber", 5 }, { "NewChassisNumber", 2 } }));
            Assert.Contains("already assigned", taken.Message);
            Assert.Equal(new[] { "5", "2" }, XElement.Load(numbers).Elements().Select(c => c.Attribute("Chassis_Num").Value));

            _server.Call("Ace-DeleteChassis", new ArgMap { { "ChassisNumber", 5 } });
            // Deleting chassis 5, formerly 1 and the C18 on bus 3, leaves only the C9 entry in
            // Pxi1Chassis.xml.
            Assert.Equal(new[] { "C9" }, XElement.Load(pxi1).Elements().Select(c => c.Attribute("Model").Value));
        }

        [Fact]
        public void UsedLogicalUnitsAreThoseOfTheInterfaces()
        {
            ArgMap ids = _server.Call("Ace-GetUsedInterfaceids", new ArgMap());
            // The VISA and SICL id lists are parallel: the entry at TCPIP0's index in the SICL
            // list must be "lan".
            int lan = ids.GetArgList("VisaInterfaceIds").IndexOf("TCPIP0");
            Assert.Equal("lan", ids.GetArgList("SiclInterfaceIds")[lan]);

            ArgList lus = _server.Call("Ace-GetUsedLUs", new ArgMap()).GetArgList("LuAssignments");
            // The LU assignments are read as ints, and 30 must be among them.
            Assert.Contains(30, lus.Cast<int>());
        }

        [Fact]
        public void InstrumentInfoOlderThanSixDaysIsCheckedAndUpdatedFromNewerPublishedData()
        {
            // Worked case: the local database was written 10 days ago, more than six days, so a
            // check is due. The published data dates from 3 days ago, newer than the local file,
            // so the update job must report Updated.
            string data = Path.Combine(_server.Folder, "InstrumentInfoData.json"), local = Path.Combine(_server.Folder, "InstrumentInfo.sqlite");
            File.WriteAllText(data, "{ \"T1\": \"\", \"T2\": \"\", \"RawData\": [] }");
            File.WriteAllText(Path.Combine(_server.Folder, "InstrumentInfoJump.json"),
                "{ \"LastUpdated\": \"" + DateTime.UtcNow.AddDays(-3).ToString("s") + "Z\", \"DataUrl\": \"" + new Uri(data).AbsoluteUri + "\" }");
            File.WriteAllText(local, "");
            File.SetLastWriteTime(local, DateTime.Now.AddDays(-10));

            Assert.True(_server.Call("Ace-IsTimeForInstrumentInfoUpdateCheck", new ArgMap()).GetBool("IsTimeForCheck", false));
            // The check does not make the local file look newer than the data published since it was written.
            Assert.True(_server.Call("Ace-UpdateInstrumentInfoIfNewerAvailable", new ArgMap { { "DbPath", "" }, { "InstInfoUrl", "" } }).GetBool("Updated", false));
        }

        internal static bool WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and gives up after 20 s, returning false so the caller's
            // Assert.True reports the timeout.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 20000)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
