// A small working replacement of the message library's NSSynchronize message types, not the real library.
namespace NSSynchronize
{
    /// <summary>
    /// Called by the server once per incoming call, with that call's request in the service's buffer.
    /// </summary>
    public delegate void ServiceDelegate();

    /// <summary>
    /// Message types (the plug-in also sends data with 0 and 10001).
    /// </summary>
    public static class GeoMessageType
    {
        public const ulong HealthCheck = 1;
        public const ulong ToGetElements = 2;
        public const ulong ToGetImage = 3;
    }

    /// <summary>
    /// A call's request.
    /// </summary>
    public class NSGeoRequest
    {
        public string RequestValue { get; set; } = "";
    }

    /// <summary>
    /// A call's answer.
    /// </summary>
    public class NSGeoMessage
    {
        public ulong GeoType { get; set; }

        public string GeoBuf { get; set; } = "";

        public string Layer { get; set; } = "";

        public string TextContent { get; set; } = "";
    }

    /// <summary>
    /// What travels back over the wire: the answer, or the error the service raised.
    /// </summary>
    internal class Reply
    {
        public NSGeoMessage Message { get; set; }

        public string Error { get; set; }
    }
}
