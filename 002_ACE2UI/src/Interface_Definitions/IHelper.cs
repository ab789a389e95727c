namespace ACE2_UI.Interface_Definitions
{
    /// <summary>
    /// A view model that names the help topic of its page (a path relative to the help content).
    /// </summary>
    public interface IHelper
    {
        string GetHelpLink();
    }
}
