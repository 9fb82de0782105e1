/*
 * Event tagged "call-lock-released" naming, through "id", the device whose call lock was released.
 */
using System.Text.Json.Serialization;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class EventCallLockReleased : EventBase
    {
        public const string EventKey = "call-lock-released";

        public EventCallLockReleased()
        {
            Event = EventKey;
        }

        [JsonPropertyName("id")]
        public string TransportId { get; set; }
    }
}
