/*
 * Base for device connector events; Event holds the wire tag JsonEventConverter dispatches on.
 */
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public abstract class EventBase
    {
        public string Event { get; protected set; }
    }
}
