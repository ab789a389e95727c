namespace ACE2_UI.Infrastructure
{
    /// <summary>How urgent a status-bar message is.</summary>
    public enum NotificationMessageType
    {
        Normal,
        Serious,
        Critical
    }

    /// <summary>The outcome of a rescan the server was asked for.</summary>
    public enum RescanResult
    {
        Success,
        Failed,
        Rejected
    }
}
