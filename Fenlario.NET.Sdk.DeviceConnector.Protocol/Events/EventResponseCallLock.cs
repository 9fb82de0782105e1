/*
 * Event tagged "response-call-lock" for the device with transport id "id"; Acquired reports
 * whether the lock was obtained.
 */
using System.Text.Json.Serialization;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

public class EventResponseCallLock : EventBase
{
    public const string EventKey = "response-call-lock";

    public EventResponseCallLock()
    {
        Event = EventKey;
    }

    [JsonPropertyName("id")]
    public string TransportId { get; set; }

    public bool Acquired { get; set; }
}
