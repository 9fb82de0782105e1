/*
 * Event reporting a HID input value for a usage page and usage on the device with the given id.
 */
using System.Text.Json.Serialization;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class EventHidInput : EventBase
    {
        public const string EventKey = "hid-input";

        public EventHidInput()
        {
            Event = EventKey;
        }

        public string Id { get; set; }
        public int UsagePage { get; set; }
        public int Usage { get; set; }
        /// <summary>
        /// Accepts a bare number or an array: 5 reads as {5} and [1,2] as {1,2}.
        /// </summary>
        [JsonConverter(typeof(SingleOrArrayConverter))]
        public byte[] Value { get; set; }
    }
}
