/*
 * Dictionary lookups that return a fallback instead of throwing for a missing key.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Fenlario.NET.Sdk.Properties.Utilities;

internal static class IDictionaryExtensions
{
    public static TValue? GetValueOrDefault<TKey, TValue>(
        this IDictionary<TKey, TValue?> items,
        TKey key,
        TValue? defaultValue = default
    )
    {
        // A present key whose value is null gives null, not the default.
        return items.TryGetValue(key, out TValue? value) ? value : defaultValue;
    }

    public static TMapped MapOrDefault<TMapped>(
        this IDictionary<string, JsonNode?> items,
        string key,
        Func<JsonNode, TMapped> map,
        TMapped? defaultReturn = default
    )
    {
        // Unlike GetValueOrDefault, a key mapped to a null node also gives the default, so map
        // only receives non-null nodes.
        if (!items.TryGetValue(key, out JsonNode? value) || value == null)
        {
            return defaultReturn!;
        }

        return map(value);
    }
}
