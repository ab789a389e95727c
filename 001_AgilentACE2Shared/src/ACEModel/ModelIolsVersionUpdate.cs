using System;
using System.Collections.Generic;

namespace Agilent.ACE2.Shared.ACEModel
{
    /// <summary>
    /// Contains all the records to describe all the possible IOLS versions 
    /// available for download from the update site.  As well as the
    /// compatibilities this installation has with the current OS.
    /// </summary>
    public class ModelIolsVersionUpdate
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelIolsVersionUpdate"/> class.
        /// </summary>
        public ModelIolsVersionUpdate()
        {
            DownloadRecords = new Dictionary<string, DownloadRecord>();
            Compatibilities = new List<CompatibilityRecord>();
        }
        /// <summary>
        /// Gets the download records.
        /// </summary>
        /// <value>
        /// The download records.
        /// </value>
        public Dictionary<string, DownloadRecord> DownloadRecords { get; private set; }
        /// <summary>
        /// Gets the compatibilities.
        /// </summary>
        /// <value>
        /// The compatibilities.
        /// </value>
        public List<CompatibilityRecord> Compatibilities { get; private set; }
    }
    /// <summary>
    /// Describes a download record, a downloadable pre-packaged form of IOLS available
    /// for download from the Web.
    /// </summary>
    public class DownloadRecord
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        public string Version { get; set; }
        /// <summary>
        /// Gets or sets the framework version.
        /// </summary>
        /// <value>
        /// The framework version.
        /// </value>
        public string FrameworkVersion { get; set; }
        /// <summary>
        /// Gets or sets the download URL.
        /// </summary>
        /// <value>
        /// The download URL.
        /// </value>
        public string DownloadUrl { get; set; }
        /// <summary>
        /// Gets or sets the readme URL.
        /// </summary>
        /// <value>
        /// The readme URL.
        /// </value>
        public string ReadmeUrl { get; set; }
    }
    /// <summary>
    /// Describes a compatibility record, an OS compatibility, and the best IOLS version
    /// for that OS.
    /// </summary>
    public class CompatibilityRecord
    {
        /// <summary>
        /// Gets or sets the os.
        /// </summary>
        /// <value>
        /// The os.
        /// </value>
        public string Os { get; set; }
        /// <summary>
        /// Gets or sets the bits.
        /// </summary>
        /// <value>
        /// The bits.
        /// </value>
        public string Bits { get; set; }
        /// <summary>
        /// Gets or sets the best version.
        /// </summary>
        /// <value>
        /// The best version.
        /// </value>
        public string BestVersion { get; set; }
        /// <summary>
        /// Gets or sets the installed version.
        /// </summary>
        /// <value>
        /// The installed version.
        /// </value>
        public string InstalledVersion { get; set; }
    }
}
