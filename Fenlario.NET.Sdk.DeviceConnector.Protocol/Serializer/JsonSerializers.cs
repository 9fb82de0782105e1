/*
 * Holds one shared converter per message family, which Serializers hands to each
 * ProtocolSerializer so that reading actions or events dispatches on their tag.
 */
using System.Text.Json.Serialization;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer
{
    internal static class JsonSerializers
    {
        public static readonly JsonConverter<ActionBase> ActionConverter =
            new JsonActionConverter();

        public static readonly JsonConverter<EventBase> EventConverter = new JsonEventConverter();
    }
}
