/*
 * Helpers over JsonSchema.Net schemas: finding a keyword by name, checking for an integer type,
 * looking up a property's schema, and resolving the subschema and keyword at a JSON pointer.
 * Failed keyword and property lookups throw PropertyValueException with a readable message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.More;
using Json.Pointer;
using Json.Schema;

namespace Fenlario.NET.Sdk.Properties.Validation;

internal static class JsonSchemaExtensions
{
    public static TKeyword GetKeyword<TKeyword>(
        this JsonSchema schema,
        string keyword,
        Func<JsonSchema, string> msg
    ) where TKeyword : class, IJsonSchemaKeyword
    {
        // A keyword must match both the CLR type and the registered name; msg is only called when
        // none matches.
        TKeyword? key = schema.Keywords.OfType<TKeyword>()
            .FirstOrDefault(k => SchemaKeywordRegistry.Keyword(k) == keyword);
        if (key == null)
        {
            throw new PropertyValueException(msg(schema));
        }

        return key;
    }

    public static bool HasIntegerTypeDeclaration(this JsonSchema schema)
    {
        // SchemaValueType is a flags enum, so a declaration such as ["integer", "null"] differs
        // from Integer alone and gives false.
        return schema.GetKeyword<TypeKeyword>("type", MissingTypeErrorMsg)
                .Type == SchemaValueType.Integer;
    }

    private static string MissingTypeErrorMsg(JsonSchema arg)
    {
        return "Missing 'type' key in JSON schema";
    }


    public static JsonSchema GetPropertySchema(
        this IReadOnlyDictionary<string, JsonSchema> propertiesSchema,
        string propName
    )
    {
        if (!propertiesSchema.TryGetValue(propName, out JsonSchema? propSchema))
        {
            throw new PropertyValueException($"Unknown JSON object property: '{propName}'");
        }

        return propSchema;
    }

    public static string ToJsonString(this JsonSchema schema)
    {
        return schema.ToJsonDocument().RootElement.ToString();
    }

    public static JsonSchema GetSubschema(this JsonSchema schema, JsonPointer pointer)
    {
        // The schema is serialized so the pointer can be evaluated on its raw JSON, and the found
        // element is parsed back into a new schema.
        JsonElement? valueDecl = pointer.Evaluate(schema.ToJsonDocument().RootElement);
        return JsonSchema.FromText(valueDecl.ToString()!);
    }

    public static IJsonSchemaKeyword? GetKeywordAt(this JsonSchema schema, JsonPointer pointer, string key)
    {
        // Gives null when that subschema lacks the keyword.
        return schema.GetSubschema(pointer)[key];
    }
}
