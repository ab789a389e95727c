using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using Agilent.ACE2.Shared;
using Agilent.TMFramework.Connectivity;
using Agilent.TMFramework.Connectivity.MdnsBrowser;
using Xunit;

namespace Agents.Tests
{
    public class ConnectivityTests
    {
        [Theory]
        [InlineData("10.1.2.3", true, "", "10.1.2.3")]
        [InlineData("scope-7.local", false, "scope-7.local", "scope-7.local")]
        [InlineData("10.1.2", false, "10.1.2", "10.1.2")]
        public void ParseHostnameKeepsAnAddressOrAName(string text, bool isAddress, string hostname, string lanName)
        {
            IPAddressEX parsed = IPAddressEX.ParseHostname(text);

            Assert.Equal(isAddress, IPAddressEX.IsLegalIPAddress(text));
            Assert.Equal(isAddress, parsed.IsValidIpAddress);
            Assert.Equal(hostname, parsed.Hostname);
            Assert.Equal(lanName, parsed.LanName);
        }

        [Fact]
        public void ServerAddressesSortNumericallyAndCrossRemotingIntact()
        {
            // FindRemoteInterfaces sorts the broadcast answers; the I/O server gets them serialized.
            var servers = new[] { IPAddressEX.ParseHostname("10.0.0.10"), IPAddressEX.ParseHostname("10.0.0.9") };
            servers[0].Protocol = IPAddressEX.LanProtocolEnum.SICLLAN;
            Array.Sort(servers);

            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, servers[1]);
            stream.Position = 0;
            var copy = (IPAddressEX)formatter.Deserialize(stream);

            Assert.Equal("10.0.0.9", servers[0].IpAddressString);
            Assert.Equal(IPAddress.Parse("10.0.0.10"), copy.IpAddress);
            Assert.Equal(IPAddressEX.LanProtocolEnum.SiclLan, copy.Protocol);
        }

        // Each writer stores the protocol under its own spelling (HWConfigTcpip "VXI11", DeviceIoConfig
        // "_vxi_11_1", MDnsWatcher "VXI11Instrument", the LAN agent "HiSlip"/"Socket" ...); the device must
        // read every spelling back as the same protocol.
        [Theory]
        [InlineData("VXI11", "TCPIP0::10.0.0.5::inst0::INSTR")]
        [InlineData("_vxi_11_1", "TCPIP0::10.0.0.5::inst0::INSTR")]
        [InlineData("VXI11Instrument", "TCPIP0::10.0.0.5::inst0::INSTR")]
        [InlineData("HiSlip", "TCPIP0::10.0.0.5::hislip0::INSTR")]
        [InlineData("_hislip", "TCPIP0::10.0.0.5::hislip0::INSTR")]
        [InlineData("Socket", "TCPIP0::10.0.0.5::5025::SOCKET")]
        [InlineData("_scpi_raw", "TCPIP0::10.0.0.5::5025::SOCKET")]
        [InlineData("RawScpi", "TCPIP0::10.0.0.5::5025::SOCKET")]
        public void EverySpellingOfAProtocolGivesTheSameVisaAddress(string writtenAs, string visaAddress)
        {
            var intf = new ModelInterfaceTcpip { VisaInterfaceId = "TCPIP0" };
            var device = new ModelDeviceTcpip
            {
                Parent = intf,
                IpAddressString = "10.0.0.5",
                Protocol = ((LxiMdnsServiceType)Enum.Parse(typeof(LxiMdnsServiceType), writtenAs)).ToString(),
                RemoteName = writtenAs.ToLowerInvariant().Contains("hislip") ? "hislip0" : "inst0",
                Port = writtenAs.ToLowerInvariant().Contains("hislip") ? 4880 : 5025,
            };

            Assert.Equal(visaAddress, device.VisaName);
        }
    }
}
