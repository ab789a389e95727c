namespace Agilent.ACE2.Shared
{
    using System;
    using System.Configuration;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// The UI's settings, read from the appSettings of the program's configuration file (ACE2-UI.exe.config);
    /// a missing key takes the default given here. BusPort is the message-bus port the discovery server listens on
    /// (0: the bus library's own default).
    /// </summary>
    public class AceAppConfig : IAceAppConfig
    {
        public AceAppConfig()
        {
            AceLogFile = Setting("AceLogFile", Path.Combine(Path.GetTempPath(), "ACE2-UI.log"));
            DiscoveryServiceName = Setting("DiscoveryServiceName", "AceDiscoveryService");
            Ace2ServiceName = Setting("Ace2ServiceName", DiscoveryServiceName);
            Ace2ServiceDescription = Setting("Ace2ServiceDescription", string.Empty);
            Ace2ServiceManufacturer = Setting("Ace2ServiceManufacturer", string.Empty);
            InstrumentImageCacheDirectory = Setting("InstrumentImageCacheDirectory",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ACE2-UI", "InstrumentImages"));
            AceLogFileMaxSize = int.Parse(Setting("AceLogFileMaxSize", "1048576"), CultureInfo.InvariantCulture);
            AceLogFileFlushAfterWrite = bool.Parse(Setting("AceLogFileFlushAfterWrite", "false"));
            BusPort = int.Parse(Setting("BusPort", "0"), CultureInfo.InvariantCulture);
        }

        public string AceLogFile { get; set; }
        public int AceLogFileMaxSize { get; private set; }
        public bool AceLogFileFlushAfterWrite { get; private set; }
        public string DiscoveryServiceName { get; set; }
        public string Ace2ServiceName { get; set; }
        public string Ace2ServiceDescription { get; set; }
        public string Ace2ServiceManufacturer { get; set; }
        public string InstrumentImageCacheDirectory { get; set; }
        public int BusPort { get; set; }

        private static string Setting(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
