namespace Agilent.ACE2.SharedNames
{
    /// <summary>How an element of the model is shown. Removed and Failed are the names the API side reads.</summary>
    public enum ElementDisplayStateEnum
    {
        Unknown,
        New,
        Deleted,
        Removed = Deleted,
        Disabled,
        ParentDisabled,
        Fail,
        Failed = Fail,
        Warning,
        Verified
    }
}
