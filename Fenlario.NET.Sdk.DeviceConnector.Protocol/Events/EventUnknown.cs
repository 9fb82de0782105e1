/*
 * Produced by JsonEventConverter for any tag it has no maker for, keeping the tag and the raw
 * JSON.
 */
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class EventUnknown : EventBase
    {
        public string JsonString { get; }

        public EventUnknown(string eventKey, string jsonString)
        {
            Event = eventKey;
            JsonString = jsonString;
        }
    }
}
