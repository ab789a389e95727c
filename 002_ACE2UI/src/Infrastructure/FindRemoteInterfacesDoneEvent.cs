/*
 * Internal Prism event whose payload is a single int value.
 */
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    class FindRemoteInterfacesDoneEvent : CompositePresentationEvent<int>
    {
    }
}
