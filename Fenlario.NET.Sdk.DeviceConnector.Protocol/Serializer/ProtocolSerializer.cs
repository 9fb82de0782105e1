/*
 * Wraps System.Text.Json with the protocol's settings: the tag-dispatching converter for TRead,
 * kebab-case string enums, and camel-case property names, so SerialNumber is written as
 * "serialNumber".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer
{
    internal class ProtocolSerializer<TRead, TWrite> : IProtocolSerializer<TRead, TWrite>
    {
        private readonly JsonSerializerOptions serializerOptions;

        public ProtocolSerializer(JsonConverter<TRead> messageConverter)
        {
            serializerOptions = new JsonSerializerOptions
            {
                Converters = { messageConverter, new StringEnumConverter(JsonNamingPolicy.KebabCaseLower) },
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            };
        }

        public TRead Deserialize(string input)
        {
            try
            {
                return JsonSerializer.Deserialize<TRead>(input, serializerOptions);
            }
            catch (JsonException e)
            {
                // MissingMessageTagException is not a JsonException, so it passes through
                // unwrapped.
                throw new InvalidMessageException(input, e);
            }
        }

        public string Serialize(TWrite input)
        {
            // Serializing by runtime type writes the subclass's properties; serializing as TWrite
            // would write only the base type's.
            return JsonSerializer.Serialize(input, input.GetType(), serializerOptions);
        }
    }
}
