/*
 * Internal Prism event whose payload is a single RemoteInfoRecord.
 */
using ACE2_UI.Model;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    class ServiceFindRemoteInterfacesStatusEvent : CompositePresentationEvent<RemoteInfoRecord>
    {
    }
}
