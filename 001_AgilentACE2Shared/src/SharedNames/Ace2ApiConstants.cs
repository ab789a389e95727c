/*
 * Display-state names as text for the server's API; each one matches a member name of
 * ElementDisplayStateEnum, with Failed matching the alias of Fail, so any of them parses into that
 * enum by name.
 */
namespace Agilent.ACE2.SharedNames
{
    /// <summary>Values the server's API sends and the UI compares against.</summary>
    public static class Ace2ApiConstants
    {
        public const string DisplayState_New = "New";
        public const string DisplayState_Deleted = "Deleted";
        public const string DisplayState_Disabled = "Disabled";
        public const string DisplayState_ParentDisabled = "ParentDisabled";
        public const string DisplayState_Failed = "Failed";
        public const string DisplayState_Verified = "Verified";
        public const string DisplayState_Warning = "Warning";
        public const string DisplayState_Unknown = "Unknown";
    }
}
