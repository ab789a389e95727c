namespace ACE2_UI.Model
{
    /// <summary>The state the UI shows for an address or chassis.</summary>
    public enum UiStates
    {
        None,
        Verified,
        Failed,
        ManualDeviceMissing
    }
}
