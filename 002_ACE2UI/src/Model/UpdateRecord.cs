/*
 * Immutable result of an update check: whether a newer Iols version is available, the installed
 * and available version strings, readme and download URLs, and three check-related flags. The
 * constructor fixes every value, and private setters block changes from outside the class.
 */
namespace ACE2_UI.Model
{
	public class UpdateRecord
	{
		/// <summary>
		/// The first bool maps to IsNewIolsVersionAvailable, and the three trailing bools map to
		/// DisableChecks, SuppressChecks and SkipVersion in that order.
		/// </summary>
		public UpdateRecord(bool isNewVersionAvailable, string installedIolsVersion, string availableIolsVersion, string availableIolsVersionReadmeUrl, string availableIolsVersionDownloadUrl, bool disableChecks, bool suppressChecks, bool skipVersion)
		{
			this.IsNewIolsVersionAvailable = isNewVersionAvailable;
			this.InstalledIolsVersion = installedIolsVersion;
			this.AvailableIolsVersion = availableIolsVersion;
			this.AvailableIolsVersionReadmeUrl = availableIolsVersionReadmeUrl;
			this.AvailableIolsVersionDownloadUrl = availableIolsVersionDownloadUrl;
			this.DisableChecks = disableChecks;
			this.SuppressChecks = suppressChecks;
			this.SkipVersion = skipVersion;
		}
		public bool IsNewIolsVersionAvailable
		{
			get;
			private set;
		}
		public string InstalledIolsVersion
		{
			get;
			private set;
		}
		public string AvailableIolsVersion
		{
			get;
			private set;
		}
		public string AvailableIolsVersionReadmeUrl
		{
			get;
			private set;
		}
		public string AvailableIolsVersionDownloadUrl
		{
			get;
			private set;
		}
		public bool DisableChecks
		{
			get;
			private set;
		}
		public bool SuppressChecks
		{
			get;
			private set;
		}
		public bool SkipVersion
		{
			get;
			private set;
		}
	}
}
