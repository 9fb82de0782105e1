/*
 * Event announcing a new power mode; the enum travels as a kebab-case string, and an unrecognised
 * string reads as -1.
 */
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class EventPowerModeChange : EventBase
    {
        public const string EventKey = "power-mode-change";

        public EventPowerModeChange()
        {
            Event = EventKey;
        }

        public PowerMode PowerMode { get; set; }
    }
}
