/*
 * Prism event carrying a List of Address objects as payload.
 */
using System.Collections.Generic;
using ACE2_UI.Model;
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure
{
    public class ServiceFullSnapshotEvent : CompositePresentationEvent<List<Address>>
    {
    }
}
