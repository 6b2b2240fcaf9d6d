using System;
using System.Runtime.InteropServices;

namespace Evtanix
{
    /// <summary>
    /// 调用非托管库 EvtanixDispatcher 的方法：跨进程的共享内存区域与命名事件。
    /// </summary>
    public static class UnsafeEvtanixDiapatcherMethods
    {
        /// <summary>
        /// The native library name (libEvtanixDispatcher.so beside the assembly).
        /// </summary>
        private const string DispatcherLibrary = "EvtanixDispatcher";

        /// <summary>
        /// Write the objects into the shared region named by the component guid and the instance guid.
        /// </summary>
        /// <param name="componentGuid">The component guid, "{...}".</param>
        /// <param name="instanceGuid">The instance guid, "{...}".</param>
        /// <param name="ptrs">One pointer per object: struct kinds are copied from it, object kinds store it.</param>
        /// <param name="size">The count of the objects.</param>
        [DllImport(DispatcherLibrary, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DispatchRhinoObjects(string componentGuid, string instanceGuid, IntPtr[] ptrs, int size);

        /// <summary>
        /// Read the objects from the shared region named by the component guid and the instance guid.
        /// </summary>
        /// <param name="componentGuid">The component guid, "{...}".</param>
        /// <param name="instanceGuid">The instance guid, "{...}".</param>
        /// <param name="size">The count of the objects.</param>
        /// <returns>A new buffer of the objects (free it with FreeRhinoObjectHandler), or IntPtr.Zero when there is no such region.</returns>
        [DllImport(DispatcherLibrary, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ReceiveRhinoObject(string componentGuid, string instanceGuid, int size);

        /// <summary>
        /// Free a buffer returned by ReceiveRhinoObject.
        /// </summary>
        /// <param name="handler">The buffer.</param>
        [DllImport(DispatcherLibrary, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeRhinoObjectHandler(IntPtr handler);

        /// <summary>
        /// Release the shared region received last.
        /// </summary>
        [DllImport(DispatcherLibrary, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeRhinoReceiverObject();

        /// <summary>
        /// Release the shared regions dispatched before.
        /// </summary>
        [DllImport(DispatcherLibrary, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeRhinoDispatcherObject();

        /// <summary>
        /// Create a named event, not signalled.
        /// </summary>
        /// <param name="eventName">The event name (a guid string).</param>
        /// <returns>The event handle, IntPtr.Zero on failure.</returns>
        [DllImport(DispatcherLibrary, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateEVTANIXEvent(string eventName);

        /// <summary>
        /// Open an existing named event.
        /// </summary>
        /// <param name="eventName">The event name (a guid string).</param>
        /// <returns>The event handle, IntPtr.Zero when there is no such event.</returns>
        [DllImport(DispatcherLibrary, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr OpenEVTANIXEvent(string eventName);

        /// <summary>
        /// Signal the event; an IntPtr.Zero handle is ignored.
        /// </summary>
        /// <param name="eventHandle">The event handle.</param>
        [DllImport(DispatcherLibrary, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetEVTANIXEvent(IntPtr eventHandle);

        /// <summary>
        /// Wait for the event to be signalled.
        /// </summary>
        /// <param name="eventHandle">The event handle.</param>
        /// <param name="milliseconds">The timeout in milliseconds, ulong.MaxValue for no limit.</param>
        /// <returns>True when signalled, false on timeout.</returns>
        [DllImport(DispatcherLibrary, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WaitEVTANIXEvent(IntPtr eventHandle, ulong milliseconds);

        /// <summary>
        /// Close the event handle; an IntPtr.Zero handle is ignored.
        /// </summary>
        /// <param name="eventHandle">The event handle.</param>
        [DllImport(DispatcherLibrary, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CloseEVTANIXEvent(IntPtr eventHandle);
    }
}
