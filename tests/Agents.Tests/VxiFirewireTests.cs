using System.IO;
using Agilent.Tlo.Kf.Comm;
using Xunit;

namespace Agents.Tests
{
    [Collection("Server")]
    public class VxiFirewireTests
    {
        [Fact]
        public void LocateChassisReachesTheVxiInterface()
        {
            using (var server = new ServerRun())
            {
                string log = Path.Combine(server.Folder, "sicl.log");
                server.Environment["SICL_SIM_INTERFACES"] = "vxi0";
                server.Environment["SICL_SIM_LOG"] = log;      // the SICL stand-in notes each locate request there
                server.Start();

                server.Call("Ace-LocateVxiFirewireChassis", new ArgMap { { "SiclAddress", "vxi0" } });

                server.WaitFor(() => File.Exists(log) ? File.ReadAllText(log) : "", text => text.Contains("vxi0: locate 0xffff 0xf0000400"),
                    "the locate request reaches the VXI interface");
            }
        }
    }
}
