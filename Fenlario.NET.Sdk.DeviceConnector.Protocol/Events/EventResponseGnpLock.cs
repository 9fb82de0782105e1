/*
 * Event tagged "response-gnp-lock" carrying only a Token string and no device id.
 */
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class EventResponseGnpLock : EventBase
    {
        public const string EventKey = "response-gnp-lock";

        public EventResponseGnpLock()
        {
            Event = EventKey;
        }

        public string Token { get; set; }
    }
}
