/*
 * Tests whether two named context variables hold equal JSON values, for EqualsOperation and
 * NotEqualsOperation. Both are fetched with GetMandatory, and values of different JSON kinds are
 * never equal, so the string "1" does not match the number 1. Strings, numbers and booleans can be
 * compared; any other kind throws PropertyDeclarationException.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenlario.NET.Sdk.Properties.NonDeviceOperations;

internal class EqualityComparer
{
    private readonly JsonNode? definition;
    private readonly string compare;
    private readonly string compareTo;

    public EqualityComparer(string compare, string compareTo, JsonNode? definition)
    {
        this.compare = compare;
        this.compareTo = compareTo;
        this.definition = definition;
    }

    public bool IsSatisfiedIn(Context ctx)
    {
        JsonNode? valueA = ctx.GetMandatory(compare, definition);
        JsonNode? valueB = ctx.GetMandatory(compareTo, definition);

        JsonValueKind aKind = valueA.GetValueKind();
        JsonValueKind bKind = valueB.GetValueKind();
        if (aKind != bKind)
        {
            return false;
        }

        // The kinds match here, so each branch of AreEqual can read both sides as the same type.
        return AreEqual(aKind, valueA!, valueB!);
    }

    private static bool AreEqual(JsonValueKind valueKind, JsonNode a, JsonNode b)
    {
        // Objects and arrays on the left throw; since the kinds match, a JsonValue on the left
        // means the right side is a JsonValue too.
        return a switch
        {
            JsonValue aValueNode => AreEqual(valueKind, aValueNode, b as JsonValue),
            _ => throw new PropertyDeclarationException("The equality operation is not supported for this data type")
        };
    }

    private static bool AreEqual(JsonValueKind valueKind, JsonValue a, JsonValue? b)
    {
        // True and False are distinct kinds, so the bool branch only sees two equal booleans.
        return valueKind switch
        {
            JsonValueKind.String => a.GetValue<string>() == b!.GetValue<string>(),
            // Numbers compare by value, read from their invariant JSON text, so 1, 1.0 and 1e0 match.
            JsonValueKind.Number => double.Parse(a.ToJsonString(), CultureInfo.InvariantCulture) == double.Parse(b!.ToJsonString(), CultureInfo.InvariantCulture),
            JsonValueKind.True or JsonValueKind.False => a.GetValue<bool>() == b!.GetValue<bool>(),
            _ => throw new PropertyDeclarationException("The equality operation is not supported for this data type")
        };
    }
}
