/*
 * Event for a removed device; Id reaches the wire as "id" through the camel-case naming policy.
 */
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class EventDetach : EventBase
    {
        public const string EventKey = "detach";

        public EventDetach()
        {
            Event = EventKey;
        }

        public string Id { get; set; }
        public string SerialNumber { get; set; }
    }
}
