namespace ACE2_UI.Interface_Definitions
{
    /// <summary>
    /// The settings of a custom (SDI) device as its agent reports them.
    /// </summary>
    public interface ICustomDeviceProperties
    {
        string GetCustomProperty(string name);
    }
}
