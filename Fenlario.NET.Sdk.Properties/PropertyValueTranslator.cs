/*
 * Converts between JSON nodes and PropertyValue, steered by the validator's JSON schema. When
 * reading, an empty payload becomes UnitPropertyValue. Objects and arrays recurse with the schema
 * found under their properties or items keyword, and numbers become integers only where the schema
 * declares an integer type. When writing, each value subtype is mapped back to a node without
 * checks, and then the finished top-level node is validated once.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Properties.Converters;
using Fenlario.NET.Sdk.Properties.Validation;
using JsonSchema = Json.Schema.JsonSchema;

namespace Fenlario.NET.Sdk.Properties;

public class PropertyValueTranslator : IPropertyValueTranslator
{
    private readonly IPropertyValueValidator validator;

    public PropertyValueTranslator(IPropertyValueValidator validator) => this.validator = validator;

    public PropertyValue ToPropertyValue(JsonNode jsonNode)
    {
        // Checked before any schema lookup, so an empty payload needs no schema.
        if (EmptyPayload.IsEmpty(jsonNode)) return UnitPropertyValue.Instance;

        return ToPropertyValue(jsonNode, validator.Schema);
    }

    private PropertyValue ToPropertyValue(JsonNode jsonNode, JsonSchema schema)
    {
        // A null node matches no type pattern and reaches the last arm, which names it "null".
        return jsonNode switch
        {
            JsonObject jsonObject => CreateObjectValue(jsonObject, schema),
            JsonArray  jsonArray  => CreateArrayValue(jsonArray, schema),
            JsonValue  jsonValue  => CreatePrimitiveValue(jsonValue, schema),
            _                     => throw new PropertyValueException($"Unknown JSON node type: {jsonNode?.GetType().Name ?? "null"}")
        };
    }

    public JsonNode ToJsonValue(PropertyValue value)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));

        // Nested values are converted without validation; only the whole result is validated,
        // together with the original value.
        var jsonNode = ToUnvalidatedJsonValue(value);
        validator.Validate(value, jsonNode);

        return jsonNode;
    }

    internal JsonNode ToUnvalidatedJsonValue(PropertyValue value)
    {
        return value switch
        {
            BooleanPropertyValue booleanValue => JsonValue.Create(booleanValue.Value),
            StringPropertyValue stringValue   => JsonValue.Create(stringValue.Value),
            NumberPropertyValue numberValue   => JsonValue.Create(numberValue.Value),
            IntegerPropertyValue integerValue => JsonValue.Create(integerValue.Value),
            ObjectPropertyValue objectValue   => CreateJsonObject(objectValue),
            ArrayPropertyValue arrayValue     => CreateJsonArray(arrayValue),
            JsonPropertyValue jsonPropertyValue    => jsonPropertyValue.Value,
            _                                 => throw new PropertyValueException($"Unknown property value {value.GetType().Name}"),
        };
    }

    /// <summary>
    /// Builds the message text given to GetKeyword, naming the expected schema and the JSON kind
    /// found, e.g. "object".
    /// </summary>
    private static Func<JsonSchema, string> WrongDeserializeTypeErrorMsg(string readType)
        => schema => $"Expected to deserialize value of type {schema.ToJsonString()}, but found {readType}";

    private ObjectPropertyValue CreateObjectValue(JsonObject jsonObject, JsonSchema schema)
    {
        // Each member is converted with the sub-schema registered for its key under the properties
        // keyword.
        var allPropertiesSchema = schema.GetKeyword<Json.Schema.PropertiesKeyword>("properties", WrongDeserializeTypeErrorMsg("object")).Properties;

        return new ObjectPropertyValue(jsonObject
            .ToDictionary(objProp => objProp.Key,
                          objProp => ToPropertyValue(objProp.Value, allPropertiesSchema.GetPropertySchema(objProp.Key))));
    }

    private ArrayPropertyValue CreateArrayValue(JsonArray jsonArray, JsonSchema schema)
    {
        // Every array element uses the same items schema: [1, 2] with an integer item schema gives
        // two IntegerPropertyValues.
        var itemSchema = schema
                         .GetKeyword<Json.Schema.ItemsKeyword>("items", WrongDeserializeTypeErrorMsg("array"))
                         .SingleSchema;

        return new ArrayPropertyValue(jsonArray.Select(node => ToPropertyValue(node, itemSchema)).ToArray());
    }

    private static PropertyValue CreatePrimitiveValue(JsonValue jsonValue, JsonSchema schema)
    {
        // Parsed JSON holds a JsonElement here, while nodes built from CLR values hold the
        // primitive itself; other CLR types such as long or decimal reach the throwing arm.
        var value = jsonValue.GetValue<object>();

        return value switch
        {
            bool    booleanValue          => new BooleanPropertyValue(booleanValue),
            // See https://github.com/dotnet/runtime/issues/28393
            byte    byteValue             => CreateNumericValue(byteValue, schema),
            int     integerValue          => CreateNumericValue(integerValue, schema),
            uint    uintegerValue         => CreateNumericValue(uintegerValue, schema),
            double  numberValue           => CreateNumericValue(numberValue, schema),
            string  stringValue           => new StringPropertyValue(stringValue),
            JsonElement element           => FromJsonElement(element, schema),
            _                             => throw new PropertyValueException($"Invalid property value type '{value.GetType().Name}'")
        };
    }

    private static PropertyValue FromJsonElement(JsonElement element, JsonSchema schema)
    {
        // Null, object and array kinds throw, since only primitives are expected on this path.
        return element.ValueKind switch
        {
            JsonValueKind.String => new StringPropertyValue(element.GetString()!),
            JsonValueKind.Number => CreateNumericValue(element, schema),
            JsonValueKind.True => BooleanPropertyValue.True,
            JsonValueKind.False => BooleanPropertyValue.False,
            _ => throw new PropertyValueException($"Invalid property value type '{element.ValueKind}'")
        };
    }

    private static PropertyValue CreateNumericValue(double value, JsonSchema schema)
    {
        // Under an integer schema the double is rounded with Math.Round's default to-even rule:
        // 2.5 gives 2 and 3.5 gives 4.
        if (!schema.HasIntegerTypeDeclaration()) return new NumberPropertyValue(value);

        return new IntegerPropertyValue((int) Math.Round(value));
    }

    private static PropertyValue CreateNumericValue(JsonElement element, JsonSchema schema)
    {
        // Unlike the double overload, GetInt32 does not round: 2.5, or a number beyond the int
        // range, throws instead.
        if (!schema.HasIntegerTypeDeclaration()) return new NumberPropertyValue(element.GetDouble());

        return new IntegerPropertyValue(element.GetInt32());
    }

    private JsonArray CreateJsonArray(ArrayPropertyValue arrayValue)
        => new JsonArray(arrayValue.Select(ToUnvalidatedJsonValue).ToArray());

    /// <summary>
    /// ToDictionary throws if two members share a name.
    /// </summary>
    private JsonObject CreateJsonObject(ObjectPropertyValue objectValue)
        => new JsonObject(objectValue.Properties.ToDictionary(objProp => objProp.Name, objProp => ToUnvalidatedJsonValue(objProp.Value)!));
}
