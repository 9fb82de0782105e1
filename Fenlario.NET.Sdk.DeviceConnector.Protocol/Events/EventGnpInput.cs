/*
 * Event carrying GNP command bytes from the device with the given transport id.
 */
using System.Text.Json.Serialization;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class EventGnpInput : EventBase
    {
        public const string EventKey = "gnp-input";

        public EventGnpInput()
        {
            Event = EventKey;
        }

        [JsonPropertyName("id")]
        public string TransportId { get; set; }
        /// <summary>
        /// Uses default byte[] handling, so the bytes travel as a base64 string, unlike
        /// EventHidInput.Value.
        /// </summary>
        public byte[] CommandData { get; set; }
    }
}
