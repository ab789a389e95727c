namespace ACE2_UI.Model
{
    using System;

    /// <summary>
    /// A model for displaying the ACE system SFPs.
    /// </summary>
    public class SfpRecord
    {
        /// <summary>
        /// Initializes a new instance of the SfpRecord class.
        /// </summary>
        public SfpRecord()
        {
            this.ModelNumber = string.Empty;
            this.Description = string.Empty;
            this.Path = string.Empty;
            this.Version = string.Empty;
        }

        /// <summary>
        /// Gets or sets model number
        /// </summary>
        public string ModelNumber { get; set; }

        /// <summary>
        /// Gets or sets description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets path
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets version
        /// </summary>
        public string Version { get; set; }
    }
}
