using Agilent.ACE2.Shared;
using Agilent.ACE2.Shared.IoAgents.IoAgentAsrlRemote;
using Agilent.Tlo.Kf.Comm;
using Microsoft.Practices.Unity;
using Xunit;

namespace Agents.Tests
{
    public class RemoteSerialAgentTests
    {
        [Fact]
        public void AManuallyAddedRemoteSerialPortHasItsInstrumentWhichReloadsFromItsRecord()
        {
            var model = new AceModel();
            model.AddElement(new ModelInterfaceTcpip { VisaInterfaceId = "TCPIP0", SiclInterfaceId = "lan" });
            var agent = new IoAgentModuleAsrlRemote(new UnityContainer());

            ArgMap parameters = agent.GetManualAddParameters("Remote serial instrument", model);
            parameters["Hostname"] = "server7";
            parameters["RemoteSiclIntf"] = "COM2";
            var intf = (ModelInterfaceAsrlRemote)agent.ConstructElement("Remote serial instrument", parameters, model);
            ModelDevice[] devices = new HwConfigAsrlRemote(null, null).GetAvailableDevices(intf);
            var reloaded = agent.ReconstituteDevice(agent.CreateDeviceRepresentation(devices[0]));

            Assert.Equal("ASRL1", intf.VisaName);
            Assert.Equal("lan[server7]:COM2", intf.LANName);
            Assert.Equal("ASRL1::INSTR", Assert.Single(devices).VisaName);
            Assert.Equal("lan[server7]:COM2,488", devices[0].SiclAddress);
            Assert.NotNull(reloaded);
            Assert.Equal(devices[0].PersistentId, reloaded.PersistentId);
        }
    }
}
