using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    /// <summary>
    /// Event published when a chassis has been added in the model.
    /// </summary>
    public class ModelChassisAddedEvent : CompositePresentationEvent<int>
    {
    }
}
