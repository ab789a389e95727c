/*
 * Runs RestoreIOLibConfig.exe under mono in a sandbox inside a temp root. The root holds the Mono
 * registry, whose BaseDir points at root/base, the XDG config home holding the agtIOInfo backup,
 * and the intfcfg target folder. SC_SERVICES passes two running services, the discovery service
 * among them, and the expected standard error shows that service stopped and then running again.
 * The tests check that interface files, etc entries and registry values come back from the backup
 * and that the backup is removed, and that nothing changes when no backup exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Xunit;

namespace Programs.Tests
{
    [Collection("CommonAppData")]
    public class RestoreIOLibConfigTests : IDisposable
    {
        const string DiscoveryService = "Agilent Instrument Discovery Service";
        const string GpibKey = @"SOFTWARE\Agilent\IO Libraries\Intf\GPIB0";
        readonly string root = ProgramRun.TempDir();

        string Reg { get { return Path.Combine(root, "reg"); } }
        string Backup { get { return Path.Combine(root, "config", "agtIOInfo"); } }
        string Intfcfg { get { return Path.Combine(root, "base", "intfcfg"); } }

        public RestoreIOLibConfigTests()
        {
            // BaseDir is what places the restored intfcfg files under root/base.
            MonoRegistry.Seed(Reg, @"SOFTWARE\Agilent\IO Libraries Suite\CurrentVersion", MonoRegistry.Value("BaseDir", Path.Combine(root, "base")));
            Directory.CreateDirectory(Intfcfg);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        (int ExitCode, string Out, string Err) Run()
        {
            // Every run uses the same sandboxed environment, so each test differs only in what it
            // puts in the backup.
            return ProgramRun.Mono("RestoreIOLibConfig.exe", new Dictionary<string, string>
            {
                { "MONO_IOMAP", "all" },
                { "MONO_REGISTRY_PATH", Reg },
                { "XDG_CONFIG_HOME", Path.Combine(root, "config") },
                { "SC_SERVICES", "Other Service=Running;" + DiscoveryService + "=Running" },
            });
        }

        /// <summary>
        /// Builds a backup of one GPIB interface: gpib0.cfg under intfcfg, plus ioRegInfo.xml. That
        /// file is a DataSet with IORegEntries listing registry keys and RegValueNames holding
        /// (SubKeyName, ValueName, Value) rows. It is written with its schema so the column layout
        /// can be read back.
        /// </summary>
        void WriteBackup()
        {
            Directory.CreateDirectory(Path.Combine(Backup, "intfcfg"));
            File.WriteAllText(Path.Combine(Backup, "intfcfg", "gpib0.cfg"), "gpib0 settings");
            DataSet ds = new DataSet("IORegInfo");
            ds.Tables.Add("IORegEntries").Columns.Add("RegEntries");
            ds.Tables["IORegEntries"].Rows.Add(GpibKey);
            DataTable values = ds.Tables.Add("RegValueNames");
            values.Columns.Add("SubKeyName");
            values.Columns.Add("ValueName");
            values.Columns.Add("Value");
            values.Rows.Add(GpibKey, "SiclName", "gpib0");
            values.Rows.Add(GpibKey, "BusAddress", "21");
            ds.WriteXml(Path.Combine(Backup, "ioRegInfo.xml"), XmlWriteMode.WriteSchema);
        }

        [Fact]
        public void RestoresTheBackupAndRestartsTheDiscoveryService()
        {
            // A unique folder name keeps the restored etc entry apart from anything already in the
            // shared etc folder; finally deletes it.
            string etcSub = "test-" + Guid.NewGuid().ToString("N");
            WriteBackup();
            Directory.CreateDirectory(Path.Combine(Backup, "etc", etcSub));
            File.WriteAllText(Path.Combine(Backup, "etc", etcSub, "hosts"), "etc entry");

            using (CommonAppDataFolder etc = new CommonAppDataFolder("Keysight", "Keysight IO Libraries", "VXI", "etc"))
            {
                // The etc folder must exist as the restore target; the wrapper removes the parents
                // it created, if they are empty, after the test.
                Directory.CreateDirectory(etc.Path);
                string moved = Path.Combine(etc.Path, etcSub);
                try
                {
                    var run = Run();
                    Assert.Equal(0, run.ExitCode);
                    Assert.Equal("gpib0 settings", File.ReadAllText(Path.Combine(Intfcfg, "gpib0.cfg")));
                    // The backup's etc subfolder must reappear under the common application-data
                    // etc folder.
                    Assert.Equal("etc entry", File.ReadAllText(Path.Combine(moved, "hosts")));
                    Assert.Equal("gpib0", MonoRegistry.Read(Reg, GpibKey, "SiclName"));
                    Assert.Equal("21", MonoRegistry.Read(Reg, GpibKey, "BusAddress"));
                    // A successful restore removes the backup folder.
                    Assert.False(Directory.Exists(Backup));
                    // Standard error must be exactly these two lines, Stopped before Running.
                    Assert.Equal("The " + DiscoveryService + " service entered the Stopped state." + Environment.NewLine
                        + "The " + DiscoveryService + " service entered the Running state." + Environment.NewLine, run.Err);
                }
                finally
                {
                    if (Directory.Exists(moved))
                        Directory.Delete(moved, true);
                }
            }
        }

        [Fact]
        public void RestoresABackupWithoutEtcFolderAndRestartsTheDiscoveryService()
        {
            // Same backup without an etc folder; the restore must still succeed and restart the
            // service.
            WriteBackup();
            var run = Run();
            Assert.Equal(0, run.ExitCode);
            Assert.Equal("gpib0 settings", File.ReadAllText(Path.Combine(Intfcfg, "gpib0.cfg")));
            Assert.Equal("gpib0", MonoRegistry.Read(Reg, GpibKey, "SiclName"));
            Assert.False(Directory.Exists(Backup));
            Assert.Equal("The " + DiscoveryService + " service entered the Stopped state." + Environment.NewLine
                + "The " + DiscoveryService + " service entered the Running state." + Environment.NewLine, run.Err);
        }

        [Fact]
        public void WithoutBackupNothingChanges()
        {
            var run = Run();
            Assert.Equal(0, run.ExitCode);
            // Without a backup there are no service messages and no restored files.
            Assert.Equal("", run.Err);
            Assert.Empty(Directory.GetFileSystemEntries(Intfcfg));
            // The path follows MonoRegistry's lowercase layout; its absence shows that no Agilent
            // IO Libraries key was created.
            Assert.False(Directory.Exists(Path.Combine(Reg, "LocalMachine", "software", "agilent", "io libraries")));
        }
    }
}
