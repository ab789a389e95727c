namespace ACE2_UI.Model
{
    using System;

    /// <summary>
    /// A model of an interface record in the ACE system.
    /// </summary>
    public class InterfaceRecord
    {
        /// <summary>
        /// Initializes a new instance of the InterfaceRecord class.
        /// </summary>
        public InterfaceRecord()
        {
            this.PersistentId = string.Empty;
            this.AgentName = string.Empty;
            this.VisaAddress = string.Empty;
            this.SiclAddress = string.Empty;
            this.Description = string.Empty;
            this.Action = string.Empty;
        }

        /// <summary>
        /// Gets or sets persistent id
        /// </summary>
        public string PersistentId { get; set; }

        /// <summary>
        /// Gets or sets agent name
        /// </summary>
        public string AgentName { get; set; }

        /// <summary>
        /// Gets or sets visa address
        /// </summary>
        public string VisaAddress { get; set; }

        /// <summary>
        /// Gets or sets sicl address
        /// </summary>
        public string SiclAddress { get; set; }

        /// <summary>
        /// Gets or sets description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets action
        /// </summary>
        public string Action { get; set; }
    }
}
