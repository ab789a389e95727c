namespace Agilent.ACE2.SharedNames
{
    /// <summary>
    /// An instrument's favorite setting. The server's store and the UI's tri-state check box name the same three
    /// settings differently: not set (the connections decide), set by the user, cleared by the user.
    /// </summary>
    public enum FavoriteValue
    {
        NA = 0,
        NOT_FAVORITE = NA,
        Default = NA,
        None = NA,
        Unfavorite = NA,
        Indeterminate = NA,

        USER = 1,
        FavoriteTrue = USER,
        Enabled = USER,

        SYSTEM = 2,
        FavoriteFalse = SYSTEM,
        Disabled = SYSTEM,

        /// <summary>No favorite setting is shown.</summary>
        Invisible = 3
    }
}
