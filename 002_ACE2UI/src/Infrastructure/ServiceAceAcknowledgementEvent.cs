/*
 * Prism event carrying an AcknowledgmentRecord. The record's Id and Response are fixed at
 * construction, and its Parameters dictionary starts empty. That dictionary reference cannot be
 * replaced, but anyone holding the record can add entries.
 */
using System.Collections.Generic;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    public class ServiceAceAcknowledgmentEvent : CompositePresentationEvent<AcknowledgmentRecord>
    {
    }

    public class AcknowledgmentRecord
    {
        public AcknowledgmentRecord(string id, string response)
        {
            Id = id;
            Response = response;
            Parameters = new Dictionary<string, string>();
        }

        public string Id { get; private set; }
        public string Response { get; private set; }
        public Dictionary<string, string> Parameters { get; private set; } 
    }
}
