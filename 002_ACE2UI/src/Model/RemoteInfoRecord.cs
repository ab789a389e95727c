namespace ACE2_UI.Model
{
    /// <summary>
    /// A model of a remote info record in the ACE system.
    /// </summary>
    public class RemoteInfoRecord
    {
        /// <summary>
        /// Initializes a new instance of the RemoteInfoRecord class.
        /// </summary>
        public RemoteInfoRecord()
        {
            this.StatusMessage = string.Empty;
            this.IpAddress = string.Empty;
            this.Hostname = string.Empty;
            this.RemoteName = string.Empty;
        }

        /// <summary>
        /// Gets or sets ip address
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// Gets or sets hostname
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// Gets or sets remote name
        /// </summary>
        public string RemoteName { get; set; }

        /// <summary>
        /// Gets or sets status message
        /// </summary>
        public string StatusMessage { get; set; }
    }
}
