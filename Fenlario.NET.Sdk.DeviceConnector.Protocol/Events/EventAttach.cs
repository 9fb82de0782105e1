/*
 * Attach event describing a newly connected device: transport id, HID usage descriptor, serial
 * number, vendor and product ids, name, connection type and protocol features.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class EventAttach : EventBase
    {
        public const string EventKey = "attach";

        public EventAttach()
        {
            Event = EventKey;
        }

        /// <summary>
        /// Sent as "id" rather than the camel-case "transportId".
        /// </summary>
        [JsonPropertyName("id")]
        public string TransportId { get; set; }

        public IReadOnlyList<HidUsage> Descriptor { get; set; } = [];

        public string SerialNumber { get; set; }
        public int Vid { get; set; }
        public int Pid { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Defaults to USB when the message has no connection; the enum is written as a kebab-case
        /// string such as "usb".
        /// </summary>
        public Connection Connection { get; set; } = new() { Type = ConnectionType.Usb };
        
        public ProtocolFeatureRegistry Features { get; set; } = new();

        public override string ToString()
        {
            return
                $"TransportId: {TransportId}, SerialNumber: {SerialNumber}, Vid: {Vid}, Pid: {Pid}, Name: {Name}, Descriptor: {Descriptor}";
        }
    }

    public class Connection
    {
        public ConnectionType Type { get; set; }
    }
}
