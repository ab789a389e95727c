/*
 * Collects the status messages published on the event aggregator, newest first, and mirrors the
 * version notice and the 32-bit VISA state from their own events. All three subscriptions run on
 * the UI thread, so the collection and the properties change on the thread the bindings read from.
 */
using System.Collections.ObjectModel;
using ACE2_UI.Infrastructure;
using Agilent.Ccl.Wsl.UI;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Modules.StatusBarModule
{
    /// <summary>
    /// The status bar: the messages published with StatusBarMessageEvent (newest first) and their count, the
    /// notice of a newer I/O libraries version, and the state of the 32-bit VISA library.
    /// </summary>
    public class StatusBarViewModel : ViewModelBase
    {
        /// <summary>
        /// The message count is kept as text and starts at "0".
        /// </summary>
        private string _numMessages = "0";
        private string _versionMessage = string.Empty;
        private string _visa32Status = string.Empty;

        public StatusBarViewModel(IEventAggregator ea)
        {
            Messages = new ObservableCollection<NotificationMessage>();
            ea.GetEvent<StatusBarMessageEvent>().Subscribe(AddMessage, ThreadOption.UIThread, true, null);
            ea.GetEvent<StatusBarVersionEvent>().Subscribe(m => VersionMessage = m, ThreadOption.UIThread, true, null);
            ea.GetEvent<StatusBar32BitVisaStatusEvent>().Subscribe(s => Visa32Status = s, ThreadOption.UIThread, true, null);
        }

        public ObservableCollection<NotificationMessage> Messages { get; private set; }

        public string NumMessages
        {
            get { return _numMessages; }
            set { _numMessages = value; OnPropertyChanged("NumMessages"); }
        }

        public string VersionMessage
        {
            get { return _versionMessage; }
            set { _versionMessage = value; OnPropertyChanged("VersionMessage"); }
        }

        public string Visa32Status
        {
            get { return _visa32Status; }
            set { _visa32Status = value; OnPropertyChanged("Visa32Status"); }
        }

        private void AddMessage(NotificationMessage message)
        {
            // Null messages are dropped without changing the count.
            if (message == null)
            {
                return;
            }
            Messages.Insert(0, message);
            // The count is recomputed from the collection after each insert; for example, a third
            // message sets "3".
            NumMessages = Messages.Count.ToString();
        }
    }
}
