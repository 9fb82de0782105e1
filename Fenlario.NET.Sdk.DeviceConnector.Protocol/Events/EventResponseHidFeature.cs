/*
 * Event tagged "response-hid-feature" carrying a Token and an integer Value, with no device id.
 */
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class EventResponseHidFeature : EventBase
    {
        public const string EventKey = "response-hid-feature";

        public EventResponseHidFeature()
        {
            Event = EventKey;
        }

        public string Token { get; set; }
        public int Value { get; set; }
    }
}
