namespace ACE2_UI.Model
{
    /// <summary>
    /// Class that links an LDC alias to an LogicalInstrument target.
    /// </summary>
    public class AliasRecord
    {
        public AliasRecord()
        {
            Alias = string.Empty;
            Target = string.Empty;
        }

        public AliasRecord(string alias, string targetName)
        {
            Alias = alias;
            Target = targetName;
        }

        /// <summary>
        /// The LDC alias that will be assigned to the acle to be created.
        /// </summary>
        public string Alias { get; set; }

        /// <summary>
        /// The logical instrument name that is the target for the alias/acle.
        /// </summary>
        public string Target { get; set; }

    }
}
