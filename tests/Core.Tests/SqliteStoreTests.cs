/*
 * Round-trips configuration and non-configuration data through the SQLite stores. Each test
 * creates its TestAppConfig in a using block, so the database lives under settings that are
 * disposed when the test ends. The container builds a new SQLitePersistedDataAccess for every
 * resolve, so a second store instance reads what the first wrote through the database.
 */
using System.Linq;
using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.Shared;
using Agilent.ACE2.Shared.DataStore;
using Microsoft.Practices.Unity;
using Xunit;

namespace Core.Tests
{
    public class SqliteStoreTests
    {
        // The container as the server wires it: the settings, and a new SQLite access object per use (each caller disposes it).
        private static IUnityContainer Container(TestAppConfig settings)
        {
            var container = new UnityContainer();
            container.RegisterInstance<IAppConfig>(settings);
            // The transient lifetime matches the server's wiring, where each caller disposes the
            // access object it receives.
            container.RegisterType<IPersistedDataAccess, SQLitePersistedDataAccess>(new TransientLifetimeManager());
            return container;
        }

        private static DeviceDataRecord Device(string id, string parentId, string visaAddress, bool statically)
        {
            var device = new DeviceDataRecord(id) { ParentId = parentId };
            device.AddProperty("VisaAddress", visaAddress);
            // bool.ToString writes "True" or "False". RemoveTemporaryDevices later keeps only the
            // devices written with "True".
            device.AddProperty("StaticallyDefined", statically.ToString());
            return device;
        }

        [Fact]
        public void ConfigDataRoundTrip()
        {
            using (var settings = new TestAppConfig())
            {
                var store = new ConfigDataManagerSqlite(Container(settings));
                var data = new ConfigData();
                var intf = new InterfaceDataRecord("intf-1");
                intf.AddProperty("VisaInterfaceId", "GPIB0");
                data.AddInterface(intf.PersistentId, intf);
                data.AddDevice("dev-1", Device("dev-1", "intf-1", "GPIB0::9::INSTR", true));
                data.AddDevice("dev-2", Device("dev-2", "intf-1", "GPIB0::10::INSTR", false));
                var alias = new AliasDataRecord("myDmm", "GPIB0::9::INSTR") { SiclId = "gpib0,9" };
                data.AddAlias(alias.Name, alias);
                data.AddConfigAgentMapping("tulipGpib", "GpibPciAgent");
                store.AddConfigData(data);

                // A second store instance confirms the data came from the database.
                var read = new ConfigDataManagerSqlite(Container(settings)).GetConfigData();
                Assert.Equal("GPIB0", read.GetInterface("intf-1").GetString("VisaInterfaceId"));
                Assert.Equal("intf-1", read.GetDevice("dev-1").ParentId);
                Assert.Equal("GPIB0::10::INSTR", read.GetDevice("dev-2").GetString("VisaAddress"));
                // The alias was stored as myDmm and is looked up as MYDMM.
                Assert.Equal("GPIB0::9::INSTR", read.GetAlias("MYDMM").VisaId);
                Assert.Equal("gpib0,9", read.GetAlias("MYDMM").SiclId);
                Assert.Equal("GpibPciAgent", read.GetConfigAgent("tulipGpib"));

                // An update replaces the stored record; removing temporary devices keeps the statically defined one.
                var update = new ConfigData();
                update.AddDevice("dev-1", Device("dev-1", "intf-1", "GPIB0::11::INSTR", true));
                // The update carries only dev-1. dev-2 stays stored until RemoveTemporaryDevices
                // drops it, because it was written as not statically defined.
                store.UpdateConfigData(update);
                store.RemoveTemporaryDevices();

                read = store.GetConfigData();
                // Ids come back upper-cased ("DEV-1"), yet GetDevice below still finds the device
                // with "dev-1". Only the statically defined device remains, with its updated
                // address.
                Assert.Equal(new[] { "DEV-1" }, read.AllDeviceIds());
                Assert.Equal("GPIB0::11::INSTR", read.GetDevice("dev-1").GetString("VisaAddress"));

                store.DeleteConfigElement("intf-1");
                Assert.Empty(store.GetConfigData().AllInterfaces());
            }
        }

        [Fact]
        public void NonconfigDataRoundTrip()
        {
            using (var settings = new TestAppConfig())
            {
                var store = new NonconfigDataManagerSqlite(Container(settings));
                var data = new NonconfigData();
                // Each of the three categories keeps its own key/value pairs, and every value is
                // stored and read back as a string.
                data.AddIolsInfo("UseLegacyPxiInstrFormat", "False");
                data.AddVisaInfo("Logging", "Errors");
                data.AddTulipParam("Param1", "7");
                store.SaveNonconfigData(data);

                var read = store.GetNonconfigData();
                Assert.Equal("False", read.GetIolsInfo("UseLegacyPxiInstrFormat"));
                Assert.Equal("Errors", read.GetVisaInfo("Logging"));
                Assert.Equal("7", read.GetTulipParam("Param1"));
            }
        }
    }
}
