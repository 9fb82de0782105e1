/*
 * Event telling whether the softphone is in focus.
 */
using System.Text.Json.Serialization;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class EventSoftphoneInFocus : EventBase
    {
        public const string EventKey = "softphone-in-focus";

        public EventSoftphoneInFocus()
        {
            Event = EventKey;
        }

        /// <summary>
        /// Wire name is the all-lowercase "infocus", not the camel-case "inFocus".
        /// </summary>
        [JsonPropertyName("infocus")]
        public bool InFocus { get; set; }
    }
}
