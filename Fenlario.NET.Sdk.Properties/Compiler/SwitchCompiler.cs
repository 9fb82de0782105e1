/*
 * Dispatches a JSON declaration object to the factory registered for the string in its switch
 * property, which is typeName by default.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

#nullable enable

namespace Fenlario.NET.Sdk.Properties.Compiler;

internal class SwitchCompiler<T> : ICompiler<T> where T : class
{
    private readonly IReadOnlyDictionary<string, Func<JsonNode, T>> cases;
    private readonly string switchPropertyName;

    public SwitchCompiler(IReadOnlyDictionary<string, Func<JsonNode, T>> cases, string switchPropertyName = "typeName")
    {
        this.cases = cases;
        this.switchPropertyName = switchPropertyName;
    }

    public T? Compile(JsonNode declaration)
    {
        var declarationObject = declaration.AsObject();
        var declarationType = declarationObject[switchPropertyName]!.GetValue<string>();

        // An unknown type yields null rather than throwing. A non-object declaration or a missing
        // switch property throws before this lookup.
        return cases.TryGetValue(declarationType, out var create)
            ? create(declaration)
            : null;
    }
}
