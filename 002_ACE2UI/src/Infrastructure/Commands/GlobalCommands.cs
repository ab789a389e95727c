/*
 * Holds application-wide Prism composite commands as static fields. Any module can register its
 * own command with one of them, and executing a composite runs every registered child. CanExecute
 * is true only when all registered children allow it.
 */
using Microsoft.Practices.Prism.Commands;

namespace ACE2_UI.Infrastructure.Commands
{
    public class GlobalCommands
    {
        public static CompositeCommand ShutdownCommand = new CompositeCommand();
        public static CompositeCommand ShowWebPageCommand = new CompositeCommand();
        public static CompositeCommand LaunchSoftFrontPanelCommand = new CompositeCommand();
        public static CompositeCommand GoToCompanyInstrumentInfoPage = new CompositeCommand();
        public static CompositeCommand DeleteInstrumentCommand = new CompositeCommand();
        public static CompositeCommand GotoInstrumentCommand = new CompositeCommand();
        public static CompositeCommand DeleteInterfaceCommand = new CompositeCommand();
    public static CompositeCommand RunInteractiveIoCommand = new CompositeCommand();
    }
}
