using System.Collections.Generic;
using ACE2_UI.Model;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    /// <summary>
    /// Event published when chassis changes are detected or queried.
    /// </summary>
    public class ServiceChassisChangesEvent : CompositePresentationEvent<List<Chassis>>
    {
    }
}
