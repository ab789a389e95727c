/*
 * Prism event carrying a NotificationMessage: text, a NotificationMessageType and a flag for
 * prefixing the time. The constructors default the type to Normal and the flag to true.
 * FormattedMessage builds the display string on first read and caches it.
 */
using System;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    public class StatusBarMessageEvent : CompositePresentationEvent<NotificationMessage>
    {
    }

    public class NotificationMessage
    {
        /// <summary>
        /// Empty means not built yet. Once it is filled, FormattedMessage returns it unchanged, so
        /// later edits to Message or Timestamp are not reflected.
        /// </summary>
        string _cachedMessage = string.Empty;

        public NotificationMessage(string message)
        {
            Message = message;
            MessageType = NotificationMessageType.Normal;
            Timestamp = true;
        }

        public NotificationMessage(string message, NotificationMessageType type)
        {
            Message = message;
            MessageType = type;
            Timestamp = true;
        }
        public NotificationMessage(string message, NotificationMessageType type, bool timestampIt)
        {
            Message = message;
            MessageType = type;
            Timestamp = timestampIt;
        }
        public string Message { get; set; }
        public NotificationMessageType MessageType { get; set; }
        public bool Timestamp { get; set; }

        public string FormattedMessage
        {
            get
            {
                if (_cachedMessage.Length > 0) return _cachedMessage;

                if (Timestamp)
                {
                    // The time is read at first access, not at construction, in the current
                    // culture's long time form. The trailing space here plus the format's own
                    // space gives, for example, "10:15:30 AM  Disk full" with two spaces.
                    var str = DateTime.Now.ToLongTimeString() + " ";
                    _cachedMessage = string.Format("{0} {1}", str, Message);
                }
                else
                {
                    _cachedMessage = string.Format("{0}", Message);
                }

                return _cachedMessage;
            }
        }
    }
}
