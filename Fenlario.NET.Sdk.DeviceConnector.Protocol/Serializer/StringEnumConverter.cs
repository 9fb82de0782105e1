/*
 * Produces enum converters that read and write names through a naming policy as the built-in
 * JsonStringEnumConverter does, but return -1 as the enum instead of throwing when a value cannot
 * be read. CreateConverter takes the built-in converter for the enum type and wraps it in
 * ForgivingStringEnumConverter by reflection, since the generic argument is known only at run
 * time.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer
{
    internal class StringEnumConverter : JsonConverterFactory
    {
        private readonly JsonStringEnumConverter innerConverter;

        public StringEnumConverter(JsonNamingPolicy namingPolicy)
        {
            // With KebabCaseLower, as ProtocolSerializer passes, a member named Usb is written as
            // "usb".
            innerConverter = new JsonStringEnumConverter(namingPolicy);
        }

        public override bool CanConvert(Type typeToConvert)
        {
            return innerConverter.CanConvert(typeToConvert);
        }

        public override JsonConverter CreateConverter(Type typeToConvert,
            JsonSerializerOptions options)
        {
            var realConverter = innerConverter.CreateConverter(typeToConvert, options);
            Type type = typeof(ForgivingStringEnumConverter<>).MakeGenericType(
                [typeToConvert]);
            // The wrapper's public constructor takes the built-in converter, passed here as its
            // single argument.
            return (JsonConverter)Activator.CreateInstance(type,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                null,
                [realConverter],
                null);
        }

        private class ForgivingStringEnumConverter<T> : JsonConverter<T> where T: struct, Enum
        {
            private readonly JsonConverter<T> innerConverter;

            public ForgivingStringEnumConverter(JsonConverter<T> innerConverter)
            {
                this.innerConverter = innerConverter;
            }

            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // A string naming no member yields -1 as T, so one unknown enum value does not
                // fail the whole message.
                return TryRead(ref reader, typeToConvert, options) ?? (T)(object)(-1);
            }

            private T? TryRead(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                try
                {
                    return innerConverter.Read(ref reader, typeToConvert, options);
                }
                catch (JsonException)
                {
                    return null;
                }
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            {
                innerConverter.Write(writer, value, options);
            }
        }
    }
}
