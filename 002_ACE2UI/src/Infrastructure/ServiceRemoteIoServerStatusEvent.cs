using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    /// <summary>
    /// Event published when remote io server start up completes.
    /// </summary>
    public class ServiceRemoteIoServerStatusEvent : CompositePresentationEvent<bool>
    {
    }
}
