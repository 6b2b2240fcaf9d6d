/*
 * Delegates for turning Grasshopper geometry into a native pointer and for handling external
 * messages.
 */
using IPgwRemoteMessageProtocol;
using System;
using Grasshopper.Kernel.Types;

namespace Evtanix
{
    public delegate IntPtr ConvertGHObjectToIntPtr(IGH_GeometricGoo ghGeo);
    public delegate void ResponseExternalMessageHandler(EvtanixComponentManager sender, EvtanixMessageEventArgs e);
}
