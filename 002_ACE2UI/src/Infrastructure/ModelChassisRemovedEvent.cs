using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    /// <summary>
    /// Event published when a chassis is removed from the model.
    /// </summary>
    public class ModelChassisRemovedEvent : CompositePresentationEvent<int>
    {
    }
}
