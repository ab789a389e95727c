namespace Agilent.ACE2.Shared
{
    using System;
    using System.Configuration;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// The UI's settings, read from the appSettings of the program's configuration file (ACE2-UI.exe.config);
    /// a missing key takes the default given here. BusPort is the message-bus port the discovery server listens on
    /// (0: the bus library's own default). The log and service-description members are not read by the UI.
    /// </summary>
    public class AceAppConfig : IAceAppConfig
    {
        public AceAppConfig()
        {
            DiscoveryServiceName = Setting("DiscoveryServiceName", "AceDiscoveryService");
            InstrumentImageCacheDirectory = Setting("InstrumentImageCacheDirectory",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ACE2-UI", "InstrumentImages"));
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
