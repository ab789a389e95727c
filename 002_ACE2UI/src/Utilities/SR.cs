namespace ACE2_UI.Utilities
{
    using System.Resources;

    /// <summary>
    /// The UI's string table (Utilities/Res.resx, resource base name namespace + ".Res"), looked up by key.
    /// </summary>
    internal sealed class SR
    {
        /// <summary>Key of the message shown when an alias name is not allowed.</summary>
        internal const string Message_Alias_Illegle = "Message_Alias_Illegle";

        private static readonly ResourceManager s_rm = new ResourceManager(typeof(SR).Namespace + ".Res", typeof(SR).Assembly);

        /// <summary>Returns the string with the given key, or null when the table has none.</summary>
        internal static string GetString(string name)
        {
            return string.IsNullOrEmpty(name) ? null : s_rm.GetString(name);
        }
    }
}
