/*
 * Base for tag-dispatching converters: Read parses the object, looks up the value of SwitchKey in
 * Makers, and deserializes the whole object into the type the matching maker produces, or calls
 * MakeDefault for an unknown tag. Writing through it throws.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer
{
    internal abstract class SwitchConverter<T> : JsonConverter<T>
    {
        private static readonly JsonSerializerOptions JsonSerializerOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
        };
        protected string SwitchKey { get; }
        protected IDictionary<string, Func<T>> Makers { get; }

        public SwitchConverter(string switchKey, IDictionary<string, Func<T>> makers)
        {
            SwitchKey = switchKey;
            Makers = makers;
        }

        public override T Read(ref Utf8JsonReader reader, Type objectType, JsonSerializerOptions options)
        {
            // Loading the whole object first lets the tag be read wherever it sits before the
            // target type is chosen.
            var jObject = JsonNode.Parse(ref reader).AsObject();
            if (!jObject.TryGetValue(SwitchKey, out var jSwitchValue))
            {
                throw new MissingMessageTagException($"Can't deserialize {SwitchKey}: no '{SwitchKey}' key found. Check letter casing.", SwitchKey, jObject.ToJsonString(JsonSerializerOptions));
            }

            // For a JSON string this gives the text without quotes; lookup is case-sensitive.
            var switchValue = jSwitchValue.ToString();
            if (!Makers.TryGetValue(switchValue, out var maker))
            {
                // For example {"event":"foo"} with no "foo" maker yields MakeDefault("foo", that
                // JSON).
                return MakeDefault(switchValue, JsonSerializer.Serialize(jObject));
            }

            var value = maker();
            // The concrete type is not T, so this converter does not claim it and the inner call
            // uses default handling instead of recursing here.
            return (T)JsonSerializer.Deserialize(jObject, value.GetType(), options);
        }

        protected abstract T MakeDefault(string key, string jsonString);

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            throw new NotImplementedException($"{typeof(T).Name} classes should not be serialized.");
        }
    }
}
