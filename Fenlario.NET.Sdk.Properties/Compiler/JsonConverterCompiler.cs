/*
 * Compiles JSON converter declarations into functions from one JsonNode to another. An array
 * becomes a pipeline applied left to right, and an object without typeName becomes a per-key
 * converter. Any other node is dispatched by typeName to the case table built in the constructor.
 * Declarations nested under map and under object keys are compiled recursively through Compile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Properties.Converters;

#nullable enable

namespace Fenlario.NET.Sdk.Properties.Compiler;

internal class JsonConverterCompiler : ICompiler<Func<JsonNode, JsonNode>>
{
    static ICompiler<Func<JsonNode, JsonNode>>? lazyInstance;
    private readonly SwitchCompiler<Func<JsonNode, JsonNode>> switchCompiler;

    public JsonConverterCompiler()
    {
        var cases = new Dictionary<string, Func<JsonNode, Func<JsonNode, JsonNode>>>();

        cases.Add("scale", declNode => jsonValue => JsonConverters.Scale(jsonValue, declNode["by"].AsDouble(declNode), declNode));
        cases.Add("bitmaskExtract", CreateBitmask);
        cases.Add("translate", CreateTranslate);
        // constant ignores its input and returns the declaration's value node through Clone on
        // every call.
        cases.Add("constant", declNode => _ => declNode["value"].Clone()!);
        cases.Add("map", CreateMap);

        switchCompiler = new SwitchCompiler<Func<JsonNode, JsonNode>>(cases);
    }

    public Func<JsonNode, JsonNode> Compile(JsonNode definition)
    {
        if (definition is JsonArray arr)
            return CompilePipe(arr);

        if (definition is JsonObject obj && !obj.ContainsKey("typeName"))
            return CompileObj(obj);

        return switchCompiler.Compile(definition);
    }

    private Func<JsonNode, JsonNode> CompileObj(JsonObject obj)
    {
        var converter = new Dictionary<string, Func<JsonNode, JsonNode>>();
        foreach (var entry in obj)
        {
            converter[entry.Key] = Compile(entry.Value!);
        }
        
        // The output holds only the declared keys, each converted from the same key of the input.
        // For {"a": scale} and input {"a":3,"b":1}, a is scaled and b is dropped. An input missing
        // a declared key passes null to that key's converter.
        return jsonValue => new JsonObject(converter.Select(kv => new KeyValuePair<string, JsonNode>(kv.Key, kv.Value(jsonValue[kv.Key]!))));
    }

    private Func<JsonNode, JsonNode> CompilePipe(JsonArray definition)
    {
        // Pipeline elements go straight to the switch, so each one needs a typeName. Select is
        // deferred, so the elements are compiled again each time the returned function runs.
        var converters = definition.Select(json => switchCompiler.Compile(json));
        return jsonValue => converters.Aggregate(jsonValue, (acc, converter) => converter(acc));
    }
    
    private static Func<JsonNode, JsonNode> CreateBitmask(JsonNode declNode)
    {
        return jsonValue => JsonConverters.BitmaskExtract(jsonValue, declNode["bitCount"].AsInt(declNode), declNode["offset"].AsInt(declNode), declNode);
    }

    private static Func<JsonNode, JsonNode> CreateTranslate(JsonNode declNode)
    {
        // values maps names to ints. toValue inverts this map on every call, which throws
        // ArgumentException if two names share a number.
        var mapping = declNode["values"]!.AsObject().ToDictionary(x => x.Key, x => x.Value.AsInt(declNode));
        switch (declNode["direction"]!.GetValue<string>())
        {
            case "toValue":
                return value => JsonConverters.TranslateToValue(value, mapping.ToDictionary(x => x.Value, x => x.Key), declNode);
            case "toInt":
                return value => JsonConverters.TranslateToInt(value, mapping, declNode);
            default:
                throw new SdkUsageException($"This shouldn't happen. A {declNode["typeName"]} declaration node is not valid in spite of JSON schema validation");
        }
    }

    private Func<JsonNode, JsonNode> CreateMap(JsonNode declNode)
    {
        var convert = Compile(declNode["convert"]!);
        return jsonValue => JsonConverters.Map(jsonValue, convert, declNode);
    }

    public static ICompiler<Func<JsonNode, JsonNode>> Instance => lazyInstance ??= new JsonConverterCompiler();
}
