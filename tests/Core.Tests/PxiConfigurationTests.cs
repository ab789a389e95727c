/*
 * Checks that ChassisActiveResourceAndTriggerManagers reads the active resource and trigger
 * managers from configuration.ini in the settings' PXI configuration folder. It also checks that a
 * switch fails while that file is absent, and that switching one manager rewrites only its own
 * section.
 */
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
                var managers = new ChassisActiveResourceAndTriggerManagers(settings, new TestLog());
                // Without a configuration.ini no switch can succeed.
                Assert.NotEqual(0, managers.SetActiveResourceManager("VendorC"));
                Assert.NotEqual(0, managers.SetActiveTriggerManager("VendorC"));

                // The file is written after the object is built, so the getters must read the file
                // when called. The resource section keys its value as Name, while the trigger
                // section uses Vendor.
                File.WriteAllLines(Path.Combine(settings.PxiConfigBranch, "configuration.ini"), new[]
                {
                    "[ResourceManager]", "Name = \"VendorA\"", "Method = \"Auto\"", "",
                    "[TriggerManager]", "Vendor = \"VendorB\"", "Method = \"Auto\""
                });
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
