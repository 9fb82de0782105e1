/*
 * Holds the value transforms that property converters apply to JSON nodes. They scale a number,
 * extract a bit field, translate between integer codes and their string names in both directions,
 * and map a transform over an array. Lookup and type failures raise PropertyValidationException
 * with the source JSON attached, so errors can point at the definition that caused them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Fenlario.NET.Sdk.Properties.Converters {
    internal static class JsonConverters {
        internal static JsonNode Scale(JsonNode value, double factor, JsonNode? jsonSrc) {
            return JsonValue.Create(value.AsDouble(jsonSrc) * factor);
        }

        /// <summary>
        /// The value is shifted right by offset and then masked to bitCount bits. For example, 214
        /// (11010110) with offset 4 and bitCount 3 gives 214&gt;&gt;4 = 13, and 13 &amp; 7 = 5.
        /// </summary>
        internal static JsonNode BitmaskExtract(JsonNode value, int bitCount, int offset, JsonNode? jsonSrc) {
            var intValue = value.AsInt(jsonSrc) >> offset;
            var mask = (1 << bitCount) - 1;
            return JsonValue.Create(intValue & mask);
        }

        internal static JsonNode TranslateToValue(JsonNode value, IDictionary<int, string> reverseMapping, JsonNode? jsonSrc) {
            var intValue = value.AsInt(jsonSrc);
            if (!reverseMapping.TryGetValue(intValue, out var stringValue)) {
                throw new PropertyValidationException($"No key found that matches value: '{intValue}'.\n See the list below for supported values.", jsonSrc);
            }
            // The names "true" and "false" become JSON booleans, and TranslateToInt reverses this.
            return stringValue switch {
                "false" => JsonValue.Create(false),
                "true" => JsonValue.Create(true),
                _ => JsonValue.Create(stringValue)
            };
        }

        internal static JsonNode TranslateToInt(JsonNode value, IDictionary<string, int> mapping, JsonNode? jsonSrc) {
            // A boolean input is turned into the text "true" or "false" before the lookup, which
            // mirrors TranslateToValue.
            if (value.AsValue().TryGetValue(out bool boolValue)) {
                value = JsonValue.Create(boolValue ? "true" : "false");
            }

            value.CheckType<string>(jsonSrc);
            var stringValue = value.GetValue<string>();
            if (!mapping.TryGetValue(stringValue, out int intValue)) {
                throw new PropertyValidationException($"No key found that matches value: '{stringValue}'.\n See the list below for supported values.", jsonSrc);
            }
            return JsonValue.Create(intValue);
        }
        
        /// <summary>
        /// Each result is cloned because a JsonNode can belong to only one parent. An
        /// InvalidOperationException, for example from AsArray on a non-array, is reported as a
        /// validation error.
        /// </summary>
        internal static JsonNode Map(JsonNode value, Func<JsonNode?, JsonNode> transform, JsonNode? jsonSrc) {
            try {
                return new JsonArray(value.AsArray().Select(item => transform(item).Clone()).ToArray());
            }
            catch (InvalidOperationException) {
                throw new PropertyValidationException("Wrong JSON value type", jsonSrc);
            }
        }
    }
}
