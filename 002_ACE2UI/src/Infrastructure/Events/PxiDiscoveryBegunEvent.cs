using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure.Events
{
    /// <summary>
    /// Event published when a PXI discovery is started. 
    /// </summary>
    public class PxiDiscoveryBegunEvent : CompositePresentationEvent<string>
    {
    }
}
