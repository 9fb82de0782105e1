using System.Text.Json.Serialization;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    /// <summary>
    /// Layer defaults to "native-console" and is overwritten only if the message supplies one.
    /// </summary>
    public class EventLog : EventBase
    {
        public const string EventKey = "log";

        public EventLog()
        {
            Event = EventKey;
            Layer = "native-console";
        }

        public string Message { get; set; }

        public string Level { get; set; }

        /// <summary>
        /// A layer under which to log users messages
        /// </summary>
        public string Layer { get; set; }
    }
}
