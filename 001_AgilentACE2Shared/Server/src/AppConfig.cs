using System;
using System.Globalization;
using System.IO;
using Agilent.ACE2.CommonUtilities;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.ACE_Service
{
    /// <summary>
    /// The server's settings, read from the [Server] section of an INI file (AceServer.ini beside the program unless
    /// another file is named on the command line). Relative paths are taken from the settings file's folder.
    /// </summary>
    public class AppConfig : IAppConfig
    {
        private const string Section = "Server";
        private readonly ProcessINIFile _file;
        private readonly string _folder;

        public AppConfig(string settingsFile)
        {
            _file = new ProcessINIFile(settingsFile);
            _folder = Path.GetDirectoryName(Path.GetFullPath(settingsFile));
        }

        /// <summary>The name the server serves its API under on the bus.</summary>
        public string ServiceName { get { return Text("ServiceName", "AceDiscoveryService"); } }

        /// <summary>The bus port (127.0.0.1).</summary>
        public int BusPort { get { return Number("BusPort", 47015); } }

        public string LogFile { get { return FilePath("LogFile", "AceServer.log"); } }

        public int LogFileMaxSize { get { return Number("LogFileMaxSize", 1048576); } }

        public bool LogFileFlushAfterWrite { get { return Flag("LogFileFlushAfterWrite", true); } }

        /// <summary>Where the driver-update and version-update descriptions are read (a file or a 127.0.0.1 URL).</summary>
        public string DriverUpdateWebUrl { get { return Url("DriverUpdateWebUrl"); } }

        public string IolsUpdateWebUrl { get { return Url("IolsUpdateWebUrl"); } }

        /// <summary>The installed version of the I/O libraries that version updates are compared with.</summary>
        public string IolsInstalledVersion { get { return Text("IolsInstalledVersion", string.Empty); } }

        public string DataStorePath { get { return FilePath("DataStorePath", "AceServer.sqlite"); } }

        public string InstrumentInformationPath { get { return FilePath("InstrumentInformationPath", "InstrumentInfo.sqlite"); } }

        public string InstrumentInformationUrl { get { return Url("InstrumentInformationUrl"); } }

        public string PxiConfigBranch { get { return FilePath("PxiConfigBranch", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PXISA")); } }

        public string ChassisDeletePath { get { return FilePath("ChassisDeletePath", PxiFolder); } }

        public string ChassisRenumberPath { get { return FilePath("ChassisRenumberPath", PxiFolder); } }

        public string ChassisRenumberFile { get { return Text("ChassisRenumberFile", "ChassisNumberInfo.xml"); } }

        public int TimedDiscoveryAsrlMs { get { return Number("TimedDiscoveryAsrlMs", 10000); } }

        public int TimedDiscoveryGpibNi488Ms { get { return Number("TimedDiscoveryGpibNi488Ms", 10000); } }

        public int TimedDiscoveryGpibPciMs { get { return Number("TimedDiscoveryGpibPciMs", 10000); } }

        public int TimedDiscoveryGpibUsbMs { get { return Number("TimedDiscoveryGpibUsbMs", 10000); } }

        public int TimedDiscoveryTcpipVxi11Ms { get { return Number("TimedDiscoveryTcpipVxi11Ms", 30000); } }

        public int TimedDiscoveryVxiFirewireMs { get { return Number("TimedDiscoveryVxiFirewireMs", 10000); } }

        public string GpibUsbRegistryPath { get { return Text("GpibUsbRegistryPath", IoRegistry.IolsRootKeyPath + @"\GpibUsbPnpInfo"); } }

        public string UsbRegistryPath { get { return Text("UsbRegistryPath", IoRegistry.IolsRootKeyPath + @"\UsbDevicePnPInfo"); } }

        public string VxiFirewireRegistryPath { get { return Text("VxiFirewireRegistryPath", IoRegistry.IolsRootKeyPath + @"\VxiFirewirePnpInfo"); } }

        public bool AutoDiscoverDevicesTcpip { get { return Flag("AutoDiscoverDevicesTcpip", true); } }

        public bool AutoPollForDevicesTcpip { get { return Flag("AutoPollForDevicesTcpip", true); } }

        // The common application-data PXI folder, where the chassis and trigger code of part 001 reads its files.
        private static string PxiFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight", "Keysight IO Libraries", "PXI"); }
        }

        private string Text(string key, string defaultValue)
        {
            string value = _file.IniReadValue(Section, key);
            return value.Length > 0 ? value : defaultValue;
        }

        private int Number(string key, int defaultValue)
        {
            int value;
            return int.TryParse(_file.IniReadValue(Section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        private bool Flag(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(_file.IniReadValue(Section, key), out value) ? value : defaultValue;
        }

        private string FilePath(string key, string defaultValue)
        {
            return Path.Combine(_folder, Text(key, defaultValue));
        }

        // A URL as written, or a relative file name made into a file URL below the settings folder.
        private string Url(string key)
        {
            string value = Text(key, string.Empty);
            if (value.Length == 0 || value.Contains("://"))
            {
                return value;
            }
            return new Uri(Path.Combine(_folder, value)).AbsoluteUri;
        }
    }
}
