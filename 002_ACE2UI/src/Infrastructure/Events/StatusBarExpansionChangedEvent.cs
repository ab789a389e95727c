/*
 * Prism event whose payload is a single bool, published through the aggregator.
 */
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure.Events
{
    public class StatusBarExpansionChangedEvent : CompositePresentationEvent<bool>
    {
    }
}
