using System;
using System.Collections.Generic;
using System.IO;
using Agilent.ACE2.CommonUtilities;
using Connectivity.CommonOsAbstractions;

namespace Core.Tests
{
    /// <summary>Settings of a test: every file below one temporary folder, deleted on Dispose.</summary>
    internal sealed class TestAppConfig : IAppConfig, IDisposable
    {
        public TestAppConfig()
        {
            Folder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; private set; }

        public string DataStorePath { get { return Path.Combine(Folder, "config.db"); } }
        public string InstrumentInformationPath { get { return Path.Combine(Folder, "instruments.db"); } }
        public string InstrumentInformationUrl { get { return string.Empty; } }
        public string PxiConfigBranch { get { return Folder; } }
        public string ChassisDeletePath { get { return Folder; } }
        public string ChassisRenumberPath { get { return Folder; } }
        public string ChassisRenumberFile { get { return "ChassisRenumber.xml"; } }
        public int TimedDiscoveryAsrlMs { get { return 0; } }
        public int TimedDiscoveryGpibNi488Ms { get { return 0; } }
        public int TimedDiscoveryGpibPciMs { get { return 0; } }
        public int TimedDiscoveryGpibUsbMs { get { return 0; } }
        public int TimedDiscoveryTcpipVxi11Ms { get { return 0; } }
        public int TimedDiscoveryVxiFirewireMs { get { return 0; } }
        public string GpibUsbRegistryPath { get { return string.Empty; } }
        public string UsbRegistryPath { get { return string.Empty; } }
        public string VxiFirewireRegistryPath { get { return string.Empty; } }
        public bool AutoDiscoverDevicesTcpip { get { return false; } }
        public bool AutoPollForDevicesTcpip { get { return false; } }

        public void Dispose()
        {
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }

    internal sealed class TestLog : IAceLog
    {
        public readonly List<string> Errors = new List<string>();

        public void Message(string msg) { }
        public void Message(string msg, string source) { }
        public void Error(string msg, string source) { lock (Errors) Errors.Add(msg); }
        public void Indent() { }
        public void Unindent() { }
    }
}
