using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    /// <summary>
    /// Prism event whose payload is one string value.
    /// </summary>
    public class ModelInterfaceAddedEvent : CompositePresentationEvent<string>
    {
    }
}
