/*
 * Internal Prism event whose payload is a string, shared through the aggregator.
 */
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure.Events
{
    class RefreshAllRequestedEvent : CompositePresentationEvent<string>
    {
    }
}
