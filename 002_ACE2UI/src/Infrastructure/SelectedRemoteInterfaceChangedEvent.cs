/*
 * Internal Prism event whose payload pairs a RemoteInfoRecord with an Agent name; both properties
 * start null.
 */
using ACE2_UI.Model;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    class SelectedRemoteInterfaceChangedEvent : CompositePresentationEvent<RemoteInterfaceChangedEventArgs>
    {
    }

    class RemoteInterfaceChangedEventArgs
    {
        public RemoteInfoRecord Record { get; set; }
        public string Agent { get; set; }
    }
}
