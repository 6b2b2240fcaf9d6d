/*
 * Contract: launch a message through a canvas proxy and expose an instance Guid.
 */
using System;

namespace ZallaLin.Evtanix.Components;

public interface ILaunchCard
{
    void LaunchMessageByCanvasProxy();
    Guid EvtanixInstanceGuid { get; set; }
}
