/*
 * Tests the LAN agent and the mDNS watcher inside this process, without a server. The verify test
 * sets up a one-connection TCP listener that answers *IDN?, and points VISA_SIM_RESOURCES at it
 * for the length of the test. It then runs the TCPIP agent module's verify on a device whose
 * parent is known only by id. The watcher tests build an AceModel, add or delete LAN interfaces,
 * and check when mDNS monitoring starts and stops; the last test does this through a subclass that
 * counts the start and stop calls.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Agilent.ACE2.Shared;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.IoAgents.IoAgentLan;
using Agilent.TMFramework.Connectivity.MdnsBrowser;
using Microsoft.Practices.Unity;
using Xunit;

namespace Agents.Tests
{
    /// <summary>In the servers' collection: the environment this process sets would reach a server started meanwhile.</summary>
    [Collection("Server")]
    public class LanAgentTests
    {
        [Fact]
        public void VerifyIdentifiesASocketDeviceByIdnAndReturnsTheVerifiedCopyWithItsParent()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The instrument serves one connection. If the first line is "*IDN?", it answers with
            // a comma-separated manufacturer, model, serial number and version, then waits for one
            // more line or the end of the connection before closing.
            Task instrument = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
                {
                    if (reader.ReadLine() == "*IDN?")
                    {
                        writer.WriteLine("ACME,Model 7,SN42,1.2.3");
                    }
                    reader.ReadLine();
                }
            });
            // A process-wide setting, reset to null in finally so that later tests are not
            // affected; the address uses the listener's port.
            Environment.SetEnvironmentVariable("VISA_SIM_RESOURCES", string.Format("TCPIP0::127.0.0.1::{0}::SOCKET", port));
            try
            {
                var model = new AceModel();
                var intf = new ModelInterfaceTcpip { VisaInterfaceId = "TCPIP0" };
                model.AddElement(intf);
                var device = new ModelDeviceTcpip
                {
                    ParentId = intf.PersistentId,   // as loaded from a store: parent known by id only
                    IpAddressString = "127.0.0.1",
                    Protocol = LxiMdnsServiceType.Socket.ToString(),
                    Port = port,
                    DetailsSource = ModelDeviceTcpip.DetailsSourceVisaNameIdn,
                    AutoIdentify = true,
                };
                // The module is given a container in which IIORemoteClientFactory is mapped to the
                // local client factory.
                var container = new UnityContainer();
                container.RegisterType<IIORemoteClientFactory, IOLocalClientFactory>();

                // DoVerify returns the verified device, which is cast back to ModelDeviceTcpip.
                var verified = (ModelDeviceTcpip)new IoAgentModuleTcpip(container).DoVerify(device, model);

                // If the verify failed, FailedReason is shown as the assertion's message.
                Assert.False(verified.Failed, verified.FailedReason);
                Assert.Equal("ACME", verified.Manufacturer);
                Assert.Equal("Model 7", verified.ModelNumber);
                // The parent, given only by ParentId, must come back as the very interface object
                // held in the model.
                Assert.Same(intf, verified.Parent);
            }
            finally
            {
                // Reset before the listener stops, whether or not the asserts passed.
                Environment.SetEnvironmentVariable("VISA_SIM_RESOURCES", null);
                listener.Stop();
            }
            // The test waits at most 5000 ms for the instrument task, so it never blocks on that
            // task without end.
            instrument.Wait(5000);
        }

        [Fact]
        public void ANewLanInterfaceGetsTheFirstNamesWhenTheModelHasNoLanInterface()
        {
            // With an empty model, the next LAN interface gets the names "TCPIP1" and "lan1".
            var parameters = new IoAgentModuleTcpip(new UnityContainer()).GetManualAddParameters("LAN interface", new AceModel());
            Assert.Equal("TCPIP1", parameters.GetString("VisaName"));
            Assert.Equal("lan1", parameters.GetString("Name"));
        }

        [Fact]
        public void MdnsMonitoringStaysOffWhileThereIsNoLanInterfaceSoALaterStartRuns()
        {
            var model = new AceModel();
            var watcher = new MDnsWatcher(model);
            try
            {
                // While the model holds no LAN interface, the first start is expected to throw
                // NullReferenceException and to leave monitoring off.
                Assert.Throws<NullReferenceException>(() => watcher.StartMonitoringMdnsEvents());
                Assert.False(watcher.IsMonitoring);

                // AutoDiscoverDevices is false here, yet the later start must still switch
                // monitoring on.
                model.AddElement(new ModelInterfaceTcpip { VisaInterfaceId = "TCPIP0", AutoDiscoverDevices = false });
                watcher.StartMonitoringMdnsEvents();

                Assert.True(watcher.IsMonitoring);
            }
            finally
            {
                watcher.StopMonitoringMdnsEvents();
            }
        }

        /// <summary>
        /// Counts the calls to StartMdns and StopMdns instead of running mDNS. The fields are
        /// volatile because SpinUntil reads them over and over in a loop.
        /// </summary>
        private class CountingMdnsWatcher : MDnsWatcher
        {
            public volatile int Starts, Stops;
            public CountingMdnsWatcher(AceModel model) : base(model) { }
            protected override void StartMdns() { Starts++; }
            protected override void StopMdns() { Stops++; }
        }

        [Fact]
        public void AutoDiscoverSwitchingStillWorksAfterTheLanInterfaceWasGoneForAWhile()
        {
            var model = new AceModel();
            var lan = new ModelInterfaceTcpip { VisaInterfaceId = "TCPIP0", AutoDiscoverDevices = true };
            model.AddElement(lan);
            var watcher = new CountingMdnsWatcher(model);
            try
            {
                watcher.StartMonitoringMdnsEvents();
                Assert.Equal(1, watcher.Starts);

                // The interface is deleted, the model stays without one for 600 ms, and then a new
                // interface is added with AutoDiscoverDevices off.
                model.DeleteElement(lan, new AceModel());
                System.Threading.Thread.Sleep(600);
                model.AddElement(new ModelInterfaceTcpip { VisaInterfaceId = "TCPIP0", AutoDiscoverDevices = false });

                // Within 5 s, the new interface's setting must make the watcher call StopMdns
                // exactly once.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => watcher.Stops == 1, 5000), "the watcher no longer follows AutoDiscoverDevices");
            }
            finally
            {
                watcher.StopMonitoringMdnsEvents();
            }
        }
    }
}
