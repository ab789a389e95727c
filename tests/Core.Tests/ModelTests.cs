using System;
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
    }
}
