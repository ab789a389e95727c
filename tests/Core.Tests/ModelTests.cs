using System;
using System.Linq;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared;
using Xunit;

namespace Core.Tests
{
    public class ModelTests
    {
        private static ModelInterfaceGpibPci GpibInterface(string visaId)
        {
            return new ModelInterfaceGpibPci { VisaInterfaceId = visaId, SiclInterfaceId = "gpib" + visaId.Substring(4) };
        }

        private static ModelDeviceGpib GpibDevice(ModelInterface parent, int address)
        {
            return new ModelDeviceGpib(parent.AgentName) { Parent = parent, ParentId = parent.PersistentId, PrimaryAddress = address };
        }

        [Fact]
        public void AddFindAndReplaceElements()
        {
            var model = new AceModel();
            var intf = GpibInterface("GPIB0");
            var device = GpibDevice(intf, 9);
            model.AddElement(intf);
            model.AddElement(device);

            Assert.Same(device, model.FindElementById(device.PersistentId));
            Assert.Same(device, model.FindElementByVisaName("gpib0::9::instr"));
            Assert.Equal(new ModelElement[] { device }, model.GetChildren(intf));

            // An equivalent element (same address on the same interface) replaces the one in the model.
            var again = GpibDevice(intf, 9);
            model.AddElement(again);
            Assert.Equal(2, model.Count);
            Assert.Null(model.FindElementById(device.PersistentId));
            Assert.Same(again, model.FindEquivalentElement(device));

            // The lookup by VISA interface type goes by the address prefix ("GPIB"), whatever name the type is written with.
            Assert.Equal(new ModelElement[] { intf }, model.GetInterfacesOfVisaType(VisaInterfaceType.GpibPci));
            Assert.Equal(0, intf.MainBoardNumber);
        }

        [Fact]
        public void AliasesFollowADeviceToItsNewAddress()
        {
            var intf = GpibInterface("GPIB0");
            ModelDeviceGpib before = GpibDevice(intf, 9), after = GpibDevice(intf, 10);
            var aliases = new VisaAliases();
            aliases.AddVisaAlias("SiclOnly", "", before.SiclAddress);
            aliases.AddVisaAlias("VisaOnly", "PXI0::5-0.0::INSTR", "");

            var updated = aliases.UpdateAliasTargets(before.VisaName, before.SiclAddress, after);
            Assert.Equal(new[] { "SiclOnly" }, updated.Select(a => a.Name));
            Assert.Equal("gpib0,10", aliases.GetVisaAliasByAliasName("SiclOnly").SiclTarget);

            // A device without a SICL address that moves touches no alias of another device.
            Assert.Empty(aliases.UpdateAliasTargets("PXI0::3-0.0::INSTR", "", new ModelDevicePxi()));
        }
    }
}
