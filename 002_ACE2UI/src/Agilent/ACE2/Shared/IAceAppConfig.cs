namespace Agilent.ACE2.Shared
{
    using System.Linq;

    /// <summary>
    /// High Level Common Wrapper for the Ace settings from an external configuration file
    /// </summary>
    public interface IAceAppConfig
    {
        /// <summary>
        /// Gets or sets the ACE log file.
        /// </summary>
        /// <value>
        /// The ACE log file.
        /// </value>
        string AceLogFile { get; set; }


        /// <summary>
        /// Gets the size of the ACE log file max.
        /// </summary>
        /// <value>
        /// The size of the ACE log file max.
        /// </value>
        int AceLogFileMaxSize { get; }


        /// <summary>
        /// Gets a value indicating whether [ace log file flush after write].
        /// </summary>
        /// <value>
        /// <c>true</c> if [ace log file flush after write]; otherwise, <c>false</c>.
        /// </value>
        bool AceLogFileFlushAfterWrite { get; }


        /// <summary>
        /// Gets or sets the name of the discovery service.
        /// </summary>
        /// <value>
        /// The name of the discovery service.
        /// </value>
        string DiscoveryServiceName { get; set; }


        /// <summary>
        /// Gets or sets the name of the ACE2 service.
        /// </summary>
        /// <value>
        /// The name of the ACE2 service.
        /// </value>
        string Ace2ServiceName { get; set; }


        /// <summary>
        /// Gets or sets the ACE2 service description.
        /// </summary>
        /// <value>
        /// The ACE2 service description.
        /// </value>
        string Ace2ServiceDescription { get; set; }


        /// <summary>
        /// Gets or sets the ACE2 service manufacturer.
        /// </summary>
        /// <value>
        /// The ACE2 service manufacturer.
        /// </value>
        string Ace2ServiceManufacturer { get; set; }


        /// <summary>
        /// Gets or sets the instrument image cache directory.
        /// </summary>
        /// <value>
        /// The instrument image cache directory.
        /// </value>
        string InstrumentImageCacheDirectory { get; set; }
    }
}
