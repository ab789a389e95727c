using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Agilent.Tlo.Kf.Comm;
using Xunit;
using static Agents.Tests.ServerRun;

namespace Agents.Tests
{
    /// <summary>
    /// The remote (over-LAN) agents' jobs from the server's start, with the LAN host 127.0.0.1 serving the remote names
    /// the SICL stand-in's setting gives.
    /// </summary>
    [Collection("Server")]
    public class RemoteAgentTests
    {
        const string Served = "lan[127.0.0.1]=gpib0,hpib7,usb0,COM1";

        static string Verify(ServerRun server, string agent, string identifier, string remoteName)
        {
            ArgMap parameters = server.Call("Ace-GetManualAddParameters", new ArgMap { { "AgentName", agent }, { "DeviceIdentifier", identifier } }).GetArgMap("DeviceParameters");
            parameters["Hostname"] = "127.0.0.1";
            parameters["RemoteSiclIntf"] = remoteName;
            return server.Call("Ace-VerifyDeviceManually", new ArgMap { { "AgentName", agent }, { "DeviceIdentifier", identifier }, { "DeviceParameters", parameters } }).GetString("VerifyStatus");
        }

        [Fact]
        public void RemoteGpibUsbAndSerialInterfacesTheHostServesAreVerifiedAndAnotherIsRefused()
        {
            using (var server = new ServerRun())
            {
                server.Environment["SICL_SIM_INTERFACES"] = Served;
                server.Start();

                Assert.Equal("Verified", Verify(server, "IoAgentGpibRemote", "Remote GPIB interface", "gpib0"));
                Assert.Equal("Verified", Verify(server, "IoAgentUsbRemote", "Remote USB interface", "usb0"));
                Assert.Equal("Verified", Verify(server, "IoAgentAsrlRemote", "Remote serial instrument", "COM1"));
                Assert.Equal("Failed", Verify(server, "IoAgentGpibRemote", "Remote GPIB interface", "gpib1"));
            }
        }

        [Fact]
        public void FindRemoteDevicesGivesTheGpibNamesTheHostServesAndACancelEndsIt()
        {
            using (var server = new ServerRun())
            {
                // The host answers the server search through its port mapper.
                var host = StartInstrument(FreeTcpPort(), "--portmap", server.Environment["ACE_PORTMAP_PORT"]);
                try
                {
                    server.Environment["SICL_SIM_INTERFACES"] = Served;
                    server.Start();
                    var find = new ArgMap { { "AgentName", "IoAgentGpibRemote" } };

                    ArgMap[] found = server.Call("Ace-FindRemoteDevices", find).GetArgList("RemoteDevices").Cast<ArgMap>().ToArray();
                    Assert.Equal(new[] { "gpib0", "hpib7" }, found.Select(d => d.GetString("RemoteSiclName")));
                    Assert.All(found, d => Assert.Equal("127.0.0.1", d.GetString("RemoteIpAddress")));

                    ConcurrentQueue<ArgMap> status = server.Subscribe("AceRemoteDeviceSearchStatus");
                    Task<ArgMap> again = Task.Run(() => server.Call("Ace-FindRemoteDevices", find));
                    server.WaitFor(() => status.Count, n => n > 0, "the second search reports its progress");
                    server.Call("Ace-CancelRemoteFind", find);
                    Assert.True(again.Wait(30000), "the cancelled search ends");
                    server.WaitFor(() => status.Any(s => s.GetString("RemoteStatusMessage", "") == "Find Cancelled"), c => c,
                        "the cancelled search reports it");
                }
                finally
                {
                    Stop(host);
                }
            }
        }
    }
}
