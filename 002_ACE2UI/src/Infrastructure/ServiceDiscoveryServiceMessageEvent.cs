/*
 * Prism event carrying a UiMessageRecord: a message id, a context description, a resource format
 * key and an ordered parameter list. Both constructors leave unassigned strings empty and the list
 * empty, never null.
 */
using System.Collections.Generic;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    public class ServiceDiscoveryServiceMessageEvent : CompositePresentationEvent<UiMessageRecord>
    {
    }
    public class UiMessageRecord
    {
        public UiMessageRecord()
        {
            MessageId = string.Empty;
            Context = string.Empty;
            MessageFormatId = string.Empty;
            Parameters = new List<string>();
        }

        public UiMessageRecord(string name, string messageKey)
        {
            MessageId = name;
            Context = string.Empty;
            MessageFormatId = messageKey;
            Parameters = new List<string>();
        }

        public string MessageId { get; set; } // non-localized message
        public string Context { get; set; } // description of the context for the message/error
        public string MessageFormatId { get; set; } // format string in resources
        public List<string> Parameters { get; private set; }

        /// <summary>
        /// Null or empty values are dropped, which shifts later ones down: adding "a", "" and "b"
        /// leaves ["a", "b"].
        /// </summary>
        public void AddParameter(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            Parameters.Add(value);
        }
    }
}
