/*
 * Contract for components that take routed messages and carry an instance GUID.
 */
using System;

namespace Evtanix
{
    public interface IEvtanixResponseCard
    {
        void HandleEvtanixMessage(EvtanixComponentManager sender, EvtanixMessageEventArgs e);
        Guid EvtanixInstanceGuid { get; set; }
    }
}
