namespace ACE2_UI.UI
{
    /// <summary>The outcome of the last Accept of a page.</summary>
    public enum AcceptStates
    {
        Inactive,
        Success,
        Failed
    }
}
