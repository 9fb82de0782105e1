/*
 * Serializes byte arrays in log JSON as one quoted string of space-separated two-digit uppercase
 * hex values; it refuses to read them back.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenlario.NET.Sdk.Logging.Converters;

internal class LiteralArrayConverter: JsonConverter<object>
{
    public override bool CanConvert(Type typeToConvert)
    {
        return typeToConvert == typeof(byte[]);
    }

    public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new NotSupportedException("The converter should only be used for logging");
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        var bytes = (byte[])value;
        var sb = new StringBuilder();
        sb.Append('\"');
        // For the bytes 10 and 255 this gives 0A FF, and an empty array gives an empty quoted
        // string.
        sb.Append(string.Join(" ", bytes.Select(b => b.ToString("X2"))));
        sb.Append('\"');
        // The text is written raw with validation skipped, so the quotes added above are what make
        // it a JSON string.
        writer.WriteRawValue(sb.ToString(), true);
    }
}
