using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    /// <summary>
    /// Event published when the drivers in the model changed.
    /// </summary>
    public class ModelDriversUpdatedEvent : CompositePresentationEvent<string>
    {
    }
}
