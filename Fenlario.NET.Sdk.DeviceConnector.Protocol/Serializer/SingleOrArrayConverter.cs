/*
 * Maps a JSON value that is either one number or an array of numbers to a byte array and back, so
 * a one-byte payload is written without brackets.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer
{
    public class SingleOrArrayConverter : JsonConverter<Object>
    {
        public override bool CanConvert(Type typeToConvert)
        {
            // Although typed on object, it claims only byte and byte[].
            return typeToConvert == typeof(byte) || typeToConvert == typeof(byte[]);
        }

        public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var doc = JsonNode.Parse(ref reader);
            if (doc is JsonArray array)
            {
                return array.Select(i => (byte)i).ToArray();
            } else
            {
                return new byte[] { (byte)doc };
            }
        }

        public override void Write(Utf8JsonWriter writer,
           Object value, JsonSerializerOptions options)
        {
            byte[] data = value as byte[];
            // Exactly one byte is written bare, {7} as 7; zero or several use an array, so an
            // empty array writes [] and {1,2} writes [1,2].
            if (data.Length == 1)
            {
                writer.WriteNumberValue(data[0]);
            }
            else
            {
                writer.WriteStartArray();
                for (var i = 0; i < data.Length; i++)
                {
                    writer.WriteNumberValue(data[i]);
                }
                writer.WriteEndArray();
            }
        }
    }
}
