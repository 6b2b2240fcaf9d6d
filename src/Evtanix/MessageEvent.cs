namespace Evtanix
{
    /// <summary>
    /// The GH_Component need to implement a function
    /// </summary>
    public  class MessageEvent
    {
        internal System.Guid eventGuid { get; set; }

        internal string eventName { get; set; }

        /// <summary>
        /// The handler is held as a pointer-sized integer, not as a delegate.
        /// </summary>
        internal nint eventHandler { get; set; }
    }

}
