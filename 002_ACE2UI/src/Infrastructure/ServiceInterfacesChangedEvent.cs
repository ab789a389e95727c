/*
 * Internal Prism event whose payload is a list of InterfaceRecord objects.
 */
using ACE2_UI.Model;
using Microsoft.Practices.Prism.Events;
using System.Collections.Generic;

namespace ACE2_UI.Infrastructure
{
    class ServiceInterfacesChangedEvent : CompositePresentationEvent<List<InterfaceRecord>>
    {
    }
}
