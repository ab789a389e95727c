/*
 * Exercises the registry-backed stores: configuration data, instrument favorites and their effect
 * on the public instrument list, the favorite that follows a device to a new address, and VISA
 * options. Every class in the "Registry" collection shares one MonoRegistryFixture, which sets
 * MONO_REGISTRY_PATH before any registry access. xUnit does not run the tests of one collection in
 * parallel, and each test's Dispose deletes the I/O libraries root so the next test starts empty.
 * Container() wires the non-configuration store the way the agents do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.ACE2.Shared;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.DataStore;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.RemoteAPI;
using Agilent.ACE2.SharedNames;
using Agilent.Tlo.Kf.Comm;
using Connectivity.CommonOsAbstractions;
using Microsoft.Practices.Unity;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// Mono keeps its emulated registry under MONO_REGISTRY_PATH, read when the registry is first used: every test
    /// that touches the registry is in this collection, which points it at a temporary folder first.
    /// </summary>
    public sealed class MonoRegistryFixture : IDisposable
    {
        public MonoRegistryFixture()
        {
            // The "N" form of a new Guid gives every run its own folder, so runs never share
            // registry contents.
            Folder = Path.Combine(Path.GetTempPath(), "core-tests-registry-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Folder);
        }

        public string Folder { get; private set; }

        public void Dispose()
        {
            // The folder may never have been created if no test wrote to the registry.
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }
    }

    /// <summary>
    /// Classes marked [Collection("Registry")] get this one fixture instance and run one after
    /// another.
    /// </summary>
    [CollectionDefinition("Registry")]
    public class RegistryCollection : ICollectionFixture<MonoRegistryFixture>
    {
    }

    [Collection("Registry")]
    public class RegistryStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so this cleanup
        /// runs after every test.
        /// </summary>
        public void Dispose()
        {
            // Each test starts from an empty I/O libraries root.
            using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            {
                // The false argument means a root that was never created causes no exception.
                baseKey.DeleteSubKeyTree(IoRegistry.IolsRootKeyPath, false);
            }
        }

        [Fact]
        public void ConfigDataRoundTrip()
        {
            var store = new ConfigDataManagerRegistry(new UnityContainer());
            var data = new ConfigData();
            var intf = new InterfaceDataRecord("intf-1");
            intf.AddProperty("VisaName", "GPIB0");
            intf.AddProperty("VisaIntfType", "GPIB");
            data.AddInterface(intf.PersistentId, intf);
            var device = new DeviceDataRecord("dev-1") { ParentId = "intf-1" };
            device.AddProperty("VisaAddress", "GPIB0::9::INSTR");
            device.AddProperty("StaticallyDefined", "True");
            data.AddDevice("dev-1", device);
            var alias = new AliasDataRecord("myDmm", "GPIB0::9::INSTR") { SiclId = "gpib0,9" };
            data.AddAlias(alias.Name, alias);
            store.AddConfigData(data);

            var read = store.GetConfigData();
            Assert.Equal("GPIB0", read.GetInterface("intf-1").GetString("VisaName"));
            // IntfSection was never set on the record. The store assigns it on write, and the only
            // interface here comes back as INTF0.
            Assert.Equal("INTF0", read.GetInterface("intf-1").GetString("IntfSection"));
            Assert.Equal("GPIB0::9::INSTR", read.GetDevice("dev-1").GetString("VisaAddress"));
            Assert.Equal("intf-1", read.GetDevice("dev-1").ParentId);
            Assert.Equal("GPIB0::9::INSTR", read.GetAlias("myDmm").VisaId);
            Assert.Equal("gpib0,9", read.GetAlias("myDmm").SiclId);

            store.DeleteConfigElement("dev-1");
            // Deleting by device id empties the device list; the interface and the alias are not
            // checked afterwards.
            Assert.Empty(store.GetConfigData().AllDevices());
        }

        // The container as the agents wire it: the non-configuration store in the registry.
        private static IUnityContainer Container()
        {
            var container = new UnityContainer();
            // The transient lifetime gives each resolve a new store, so a second FavoriteSettings
            // sees what the first wrote only through the registry.
            container.RegisterType<INonconfigDataManager, NonconfigDataManagerRegistry>(new TransientLifetimeManager());
            return container;
        }

        /// <summary>
        /// Each device the tests build differs in address and serial, which keeps their
        /// InstrumentKey values apart in the dictionaries below.
        /// </summary>
        private static ModelDeviceGpib Device(ModelInterface parent, int address, string serial)
        {
            return new ModelDeviceGpib(parent.AgentName)
            {
                Parent = parent, ParentId = parent.PersistentId, PrimaryAddress = address,
                Manufacturer = "Maker", ModelNumber = "M1", SerialNumber = serial
            };
        }

        [Fact]
        public void InstrumentFavoritesPersistAndDecideTheFavoriteFlag()
        {
            var model = new AceModel();
            var intf = new ModelInterfaceGpibPci { VisaInterfaceId = "GPIB0" };
            var chosen = Device(intf, 1, "s1");
            var rejected = Device(intf, 2, "s2");
            var untouched = Device(intf, 3, "s3");
            model.AddElement(intf);
            model.AddElement(chosen);
            model.AddElement(rejected);
            model.AddElement(untouched);

            // As the UI sends them: the text form of its check box states.
            var settings = new FavoriteSettings(Container());
            settings.SetInstrumentFavoriteSetting(chosen.InstrumentKey, FavoriteConversion.GenerateInstrumentFavoriteSettingRepresentation(FavoriteValue.Enabled));
            settings.SetInstrumentFavoriteSetting(rejected.InstrumentKey, FavoriteConversion.GenerateInstrumentFavoriteSettingRepresentation(FavoriteValue.Disabled));

            // A new FavoriteSettings on a new container has to read the settings back from the
            // registry.
            var reloaded = new FavoriteSettings(Container());
            Assert.Equal(FavoriteValue.Enabled, reloaded.GetInstrumentFavoriteSettingValue(chosen.InstrumentKey));
            Assert.Equal(FavoriteValue.Disabled, reloaded.GetInstrumentFavoriteSettingValue(rejected.InstrumentKey));

            // The user's choice wins; without one, a favorite connection makes the instrument a favorite.
            rejected.FavoriteConnection = true;
            chosen.FavoriteConnection = false;
            ArgList instruments = ApiDataRepresentation.MakePublicUniqueInstrumentRepresentationFromModel(model, new VisaAliases(), reloaded);
            // ToDictionary throws on a duplicate id, so this also checks that each instrument
            // appears only once.
            var favorite = instruments.Cast<ArgMap>().ToDictionary(i => i.GetString("UniqueInstrumentId"), i => i.GetBool("Favorite", false));
            Assert.True(favorite[chosen.InstrumentKey]);
            Assert.False(favorite[rejected.InstrumentKey]);
            Assert.True(favorite[untouched.InstrumentKey]);
        }

        [Fact]
        public void APublicConnectionOfAPxiModuleCarriesItsChassisAndSlot()
        {
            var pxi = new ModelInterfacePxi { VisaInterfaceId = "PXI0" };
            // Chassis 1 and slot 4 must come back as those ints, under keys that contain spaces.
            var module = new ModelDevicePxi { Parent = pxi, ParentId = pxi.PersistentId, ChassisNumber = 1, SlotNumber = 4, SerialNumber = "p1" };
            var devices = new Dictionary<string, List<ModelDevice>> { { module.InstrumentKey, new List<ModelDevice> { module } } };

            ArgList instruments = ApiDataRepresentation.MakePublicUniqueInstrumentRepresentation(devices, new VisaAliases(), new FavoriteSettings(Container()));
            // Walks from the first instrument to its "Connections" list and then to that list's
            // first connection map.
            var connection = (ArgMap)((ArgList)((ArgMap)instruments[0])["Connections"])[0];
            Assert.Equal(1, connection["Chassis Number"]);
            Assert.Equal(4, connection["Slot Number"]);
        }

        private sealed class Published : IPublishApiNotification
        {
            public readonly List<ArgMap> FavoritesUpdated = new List<ArgMap>();
            /// <summary>
            /// Only the favorites topic is recorded; notifications on other topics are dropped.
            /// </summary>
            public void PublishThis(string topic, ArgMap data) { if (topic == "Ace-FavoritesUpdated") FavoritesUpdated.Add(data); }
        }

        // A favourite device re-verified at a new address answers with a new identity: the favourite follows it,
        // and the notification names it by its new key.
        [Fact]
        public void FavoriteFollowsADeviceWhoseAddressChangedAndIsAnnouncedUnderItsNewKey()
        {
            var model = new AceModel();
            var intf = new ModelInterfaceGpibPci { VisaInterfaceId = "GPIB0" };
            var before = Device(intf, 1, "s1");
            model.AddElement(intf);
            model.AddElement(before);
            // The copy gets a new address and serial. Per the test's own comment, that gives it a
            // new identity and so a key different from before's.
            var after = (ModelDeviceGpib)before.MakeCopy();
            after.PrimaryAddress = 2;
            after.SerialNumber = "s2";
            var container = Container();
            var settings = new FavoriteSettings(container);
            var published = new Published();
            // The listener gets these from the container, so registering instances makes it use
            // the same objects the test inspects.
            container.RegisterInstance<IFavoriteSettings>(settings);
            container.RegisterInstance<IPublishApiNotification>(published);
            settings.SetInstrumentFavoriteSetting(before.InstrumentKey, FavoriteValue.Enabled);

            // The model still holds before while after is offered, so both the old and the new
            // state are available when TryProcess runs.
            new FavoriteDeviceAddressChangeListener(container, model).TryProcess(after);

            Assert.Equal(FavoriteValue.Enabled, settings.GetInstrumentFavoriteSettingValue(after.InstrumentKey));
            // Assert.Single fails unless exactly one favorites notification was published.
            Assert.Equal(after.InstrumentKey, Assert.Single(published.FavoritesUpdated).GetString("FavoriteID"));
        }

        [Fact]
        public void VisaOptionsRoundTrip()
        {
            var options = new VisaOptions(new TestLog(), new NonconfigDataManagerRegistry(Container()));
            options.UpdateVisaOptions(new ArgMap { { "Logging", "EVENTVIEWER" }, { "DefaultLockWait", true }, { "UseLegacyPxiInstrFormat", false } });

            // A new VisaOptions over a new store reads the values back from the registry.
            ArgMap read = new VisaOptions(new TestLog(), new NonconfigDataManagerRegistry(Container())).GetVisaOptions();
            Assert.Equal("EVENTVIEWER", read.GetString("Logging"));
            // The default false means a missing value would fail this check.
            Assert.True(read.GetBool("DefaultLockWait", false));
            // The default true means only a stored false passes, not a missing key.
            Assert.False(read.GetBool("UseLegacyPxiInstrFormat", true));
        }
    }
}
