/*
 * Event sent when the connector is ready, carrying its version, supported protocol features and
 * the FenlarioDirectInstalled flag.
 */
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class EventReady : EventBase
    {
        public const string EventKey = "ready";

        public EventReady()
        {
            Event = EventKey;
        }

        public string Version { get; set; }

        public ProtocolFeatureRegistry Features { get; set; } = new ();

        public bool FenlarioDirectInstalled { get; set; }
    }
}
