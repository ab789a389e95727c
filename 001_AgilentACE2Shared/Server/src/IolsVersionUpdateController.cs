/*
 * Checks in the background for a newer version of the I/O libraries and reports it.
 * StartBackgroundProcessing runs the inherited TimedDiscovery with the "IolsUpdateWebUrl" setting.
 * ProcessXml turns an update description into a ModelIolsVersionUpdate, and ProcessModelInfo
 * stores it in Model. Offered picks one download from the current Model, and both SkipIolsUpdate
 * and GetVersionUpdateArgMap are built on that choice. Until a model is stored, Model is null, so
 * nothing is offered and no new version is reported.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Agilent.ACE2.Shared.ACEModel;
using Agilent.ACE2.Shared.BusinessLogic;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.Tlo.Kf.Comm;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.ACE_Service
{
    /// <summary>
    /// Looks now and then for newer versions of the I/O libraries (like DriverDownloadAvailableController does for
    /// drivers): the update description read from the URL stored as "IolsUpdateWebUrl" lists the downloads
    /// (&lt;Download name version frameworkVersion&gt; with &lt;DownloadUrl&gt; and &lt;ReadmeUrl&gt;) and the best version per
    /// operating system (&lt;Compatibility os bits bestVersion/&gt;), and is compared with the installed version.
    /// </summary>
    public class IolsVersionUpdateController : WebUpdate<ModelIolsVersionUpdate>, IIolsVersionUpdateController, IInternalAgent
    {
        /// <summary>
        /// Key of the skipped version in the nonconfig data's IOLS info. An empty string there
        /// means no version is skipped.
        /// </summary>
        private const string SkippedVersionName = "IolsUpdateSkippedVersion";
        private readonly string _installedVersion;
        private readonly IDeviceIoConfig _deviceIoConfig;

        public IolsVersionUpdateController(INonconfigDataManager nonconfigDataManager, IAceLog aceLog, IDeviceIoConfig deviceIoConfig, string installedVersion)
            : base(nonconfigDataManager, aceLog, "IolsUpdateChecksDisabled")
        {
            // A null version becomes empty. Because empty does not parse, IsNewer then treats any
            // parseable offered version as newer; for example, installed "" and offered "18.1"
            // gives true.
            _installedVersion = installedVersion ?? string.Empty;
            _deviceIoConfig = deviceIoConfig;
        }

        /// <summary>
        /// This is replaced as a whole. Offered copies it into a local first, so one call works on
        /// a single model.
        /// </summary>
        private ModelIolsVersionUpdate Model { get; set; }

        /// <summary>True when the user chose to skip the version now offered.</summary>
        public bool SkipIolsUpdate
        {
            get
            {
                DownloadRecord offered = Offered();
                string skipped = NonConfigDataManager.GetNonconfigData().GetIolsInfo(SkippedVersionName, string.Empty);
                // This is true only while something is offered and its version equals the stored
                // text exactly. A newer offer therefore ends the skip, and "18.1" does not match
                // "18.1.0".
                return offered != null && skipped == offered.Version;
            }
            set
            {
                DownloadRecord offered = Offered();
                var data = NonConfigDataManager.GetNonconfigData();
                // Setting true stores the offered version. Setting false, or setting anything
                // while nothing is offered, stores empty and clears the skip.
                data.AddIolsInfo(SkippedVersionName, value && offered != null ? offered.Version : string.Empty);
                NonConfigDataManager.SaveNonconfigData(data);
            }
        }

        public ArgMap GetVersionUpdateArgMap()
        {
            DownloadRecord offered = Offered();
            return new ArgMap
            {
                { "IolsIsNewVersionAvailable", offered != null && IsNewer(offered.Version, _installedVersion) },
                { "IolsUpdateInstalledVersion", _installedVersion },
                { "IolsUpdateAvailableVersion", offered == null ? string.Empty : offered.Version },
                { "IolsUpdateAvailableVersionReadmeUrl", offered == null ? string.Empty : offered.ReadmeUrl },
                { "IolsUpdateAvailableVersionDownloadUrl", offered == null ? string.Empty : offered.DownloadUrl },
                { "IolsUpdateDisableChecks", DisableIolsUpdateChecks },
                { "IolsUpdateSuppressChecks", _deviceIoConfig != null && _deviceIoConfig.SuppressVersionUpdateChecks },
                { "IolsUpdateSkipVersion", SkipIolsUpdate }
            };
        }

        void IInternalAgent.Initialize()
        {
        }

        void IInternalAgent.StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            // Runs on its own task, so starting the agent does not wait for the periodic checks.
            Task.Factory.StartNew(() => TimedDiscovery(cancellationToken, "IolsUpdateWebUrl", string.Empty));
        }

        protected override ModelIolsVersionUpdate ProcessXml(XmlDocument document)
        {
            if (document == null || document.DocumentElement == null)
            {
                // A missing document or missing root gives null rather than an empty model.
                return null;
            }
            var model = new ModelIolsVersionUpdate();
            foreach (XmlNode node in document.DocumentElement.SelectNodes("./Download"))
            {
                var record = new DownloadRecord
                {
                    Name = GetAttribute(node, "name"),
                    Version = GetAttribute(node, "version"),
                    FrameworkVersion = GetAttribute(node, "frameworkVersion"),
                    DownloadUrl = GetNodeValue(node, "DownloadUrl"),
                    ReadmeUrl = GetNodeValue(node, "ReadmeUrl")
                };
                // Records are keyed by version, so a later <Download> with the same version
                // replaces the earlier one.
                model.DownloadRecords[record.Version] = record;
            }
            foreach (XmlNode node in document.DocumentElement.SelectNodes("./Compatibility"))
            {
                model.Compatibilities.Add(new CompatibilityRecord
                {
                    Os = GetAttribute(node, "os"),
                    Bits = GetAttribute(node, "bits"),
                    BestVersion = GetAttribute(node, "bestVersion"),
                    InstalledVersion = _installedVersion
                });
            }
            return model;
        }

        protected override void ProcessModelInfo(ModelIolsVersionUpdate model)
        {
            Model = model;
        }

        // The download for this machine: the best version named for its word size, else the newest one.
        private DownloadRecord Offered()
        {
            ModelIolsVersionUpdate model = Model;
            if (model == null || model.DownloadRecords.Count == 0)
            {
                return null;
            }
            // The word size comes from the operating system, not from the process; the "os"
            // attribute is not consulted.
            string bits = Environment.Is64BitOperatingSystem ? "64" : "32";
            // Takes the first matching record whose best version has a download. Records that name
            // an unlisted version are passed over.
            CompatibilityRecord compatible = model.Compatibilities.FirstOrDefault(c => c.Bits == bits && model.DownloadRecords.ContainsKey(c.BestVersion));
            if (compatible != null)
            {
                return model.DownloadRecords[compatible.BestVersion];
            }
            // Otherwise it folds over all downloads and keeps the newer one. With "1.2", "1.10"
            // and "x" the result is "1.10". An unparseable version wins only if every version is
            // unparseable.
            return model.DownloadRecords.Values.Aggregate((a, b) => IsNewer(b.Version, a.Version) ? b : a);
        }

        private static bool IsNewer(string candidate, string than)
        {
            Version a, b;
            if (!Version.TryParse(candidate, out a))
            {
                return false;
            }
            // Versions are compared numerically, so "10.0" beats "9.5". Version.TryParse needs at
            // least major.minor, so "18" alone never counts as newer. A candidate beats any "than"
            // that does not parse.
            return !Version.TryParse(than, out b) || a > b;
        }
    }
}
