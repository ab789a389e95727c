/*
 * Runs DelayedAck.exe under mono against a private Mono registry folder seeded with two TCP/IP
 * interface keys, one using DHCP and one with a static address. Each test reads TcpAckFrequency
 * back from the registry files to check that the program changes only the interface whose address
 * it was given. Every test instance gets a fresh temp folder, which Dispose deletes recursively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Programs.Tests
{
    public class DelayedAckTests : IDisposable
    {
        const string Interfaces = @"System\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
        readonly string reg = ProgramRun.TempDir();

        public DelayedAckTests()
        {
            // The DHCP interface carries its address in DhcpIPAddress, the static one in the
            // IPAddress string array; neither key starts with a TcpAckFrequency value.
            MonoRegistry.Seed(reg, Interfaces + "{dhcp}", MonoRegistry.Value("EnableDHCP", 1), MonoRegistry.Value("DhcpIPAddress", "127.0.0.5"));
            MonoRegistry.Seed(reg, Interfaces + "{static}", MonoRegistry.Value("EnableDHCP", 0), MonoRegistry.Value("IPAddress", new[] { "127.0.0.9" }));
        }

        public void Dispose()
        {
            Directory.Delete(reg, true);
        }

        string Run(params string[] args)
        {
            // MONO_REGISTRY_PATH redirects the child's registry to this test's folder; only
            // standard output is returned.
            return ProgramRun.Mono("DelayedACK.exe", new Dictionary<string, string> { { "MONO_REGISTRY_PATH", reg } }, args).Out;
        }

        string AckFrequency(string subKey)
        {
            return MonoRegistry.Read(reg, Interfaces + subKey, "TcpAckFrequency");
        }

        [Theory]
        [InlineData("127.0.0.5", "{dhcp}", "{static}")]
        [InlineData("127.0.0.9", "{static}", "{dhcp}")]
        public void OnAndOffSetTcpAckFrequencyOfTheInterfaceWithThatAddress(string ip, string subKey, string otherSubKey)
        {
            // "On" stores 2 and "Off" stores 1; a second "Off" reports that nothing changed and
            // leaves the value at 1.
            Assert.Contains("Registry changed: reboot required.", Run(ip, "On"));
            Assert.Equal("2", AckFrequency(subKey));
            Assert.Contains("Registry changed: reboot required.", Run(ip, "Off"));
            Assert.Equal("1", AckFrequency(subKey));
            Assert.Contains("Registry entry already in this state. No changes performed.", Run(ip, "Off"));
            Assert.Equal("1", AckFrequency(subKey));
            // The interface with the other address must still have no TcpAckFrequency value at
            // all.
            Assert.Null(AckFrequency(otherSubKey));
        }

        [Fact]
        public void WrongArgumentCountPrintsTheUsage()
        {
            // One argument instead of two makes the program print its usage and write nothing to
            // the registry.
            Assert.StartsWith("Usage:", Run("127.0.0.5"));
            Assert.Null(AckFrequency("{dhcp}"));
        }
    }
}
