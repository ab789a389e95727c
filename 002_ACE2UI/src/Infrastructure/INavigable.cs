namespace ACE2_UI.Infrastructure
{
    /// <summary>
    /// A page that may refuse to be left (e.g. while it holds unsaved edits) and says why.
    /// </summary>
    public interface INavigable
    {
        bool AutoHideNofication { get; set; }
        bool CanNavigate();
        string GetNavigateMessage();
        void ShowNavigationMessage(string message);
    }
}
