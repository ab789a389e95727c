namespace ACE2_DataModel
{
    /// <summary>Values of the data model the UI recognizes.</summary>
    public static class Constants
    {
        /// <summary>Leads a name the server made up itself (e.g. a serial number it could not read).</summary>
        public const string ASTERISK = "*";
    }
}
