using System.IO;
using Agilent.ACE2.Shared.BusinessLogic;
using Xunit;

namespace Core.Tests
{
    public class PxiConfigurationTests
    {
        [Fact]
        public void ActiveManagersAreReadAndSwitchedInTheConfigurationFile()
        {
            using (var settings = new TestAppConfig())
            {
                File.WriteAllLines(Path.Combine(settings.PxiConfigBranch, "configuration.ini"), new[]
                {
                    "[ResourceManager]", "Name = \"VendorA\"", "Method = \"Auto\"", "",
                    "[TriggerManager]", "Vendor = \"VendorB\"", "Method = \"Auto\""
                });
                var managers = new ChassisActiveResourceAndTriggerManagers(settings, new TestLog());
                Assert.Equal("VendorA", managers.GetActiveResourceManager());
                Assert.Equal("VendorB", managers.GetActiveTriggerManager());

                // Switching one manager keeps the other section as it was.
                managers.SetActiveResourceManager("VendorC");
                Assert.Equal("VendorC", managers.GetActiveResourceManager());
                Assert.Equal("VendorB", managers.GetActiveTriggerManager());
            }
        }
    }
}
