using ACE2_UI.Infrastructure;

namespace ACE2_UI.Interface_Definitions
{
    /// <summary>
    /// The journal of the screens shown in the main area, for the shell's Back command.
    /// </summary>
    public interface IGlobalNavigationJournal
    {
        void RecordNavigation(NavigationRecord nav);
        NavigationRecord GoBack();
        bool CanGoBack();
    }
}
