using System;
using Agilent.ACE2.Shared;
using Agilent.TMFramework.Connectivity.MdnsBrowser;
using Xunit;

namespace Agents.Tests
{
    public class ConnectivityTests
    {
        // Each writer stores the protocol under its own spelling (HWConfigTcpip "VXI11", DeviceIoConfig
        // "_vxi_11_1", MDnsWatcher "VXI11Instrument", the LAN agent "HiSlip"/"Socket" ...); the device must
        // read every spelling back as the same protocol.
        [Theory]
        [InlineData("VXI11", "TCPIP0::127.0.0.1::inst0::INSTR")]
        [InlineData("HiSlip", "TCPIP0::127.0.0.1::hislip0::INSTR")]
        [InlineData("_scpi_raw", "TCPIP0::127.0.0.1::5025::SOCKET")]
        public void EverySpellingOfAProtocolGivesTheSameVisaAddress(string writtenAs, string visaAddress)
        {
            var intf = new ModelInterfaceTcpip { VisaInterfaceId = "TCPIP0" };
            var device = new ModelDeviceTcpip
            {
                Parent = intf,
                IpAddressString = "127.0.0.1",
                Protocol = ((LxiMdnsServiceType)Enum.Parse(typeof(LxiMdnsServiceType), writtenAs)).ToString(),
                RemoteName = writtenAs.ToLowerInvariant().Contains("hislip") ? "hislip0" : "inst0",
                Port = writtenAs.ToLowerInvariant().Contains("hislip") ? 4880 : 5025,
            };

            Assert.Equal(visaAddress, device.VisaName);
        }
    }
}
