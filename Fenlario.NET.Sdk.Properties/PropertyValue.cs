/*
 * Abstract base for typed property values. Static factories and implicit conversions from int,
 * double, string and bool wrap the value in the matching subclass. The As methods unwrap it only
 * when the runtime subclass matches and convert nothing.
 */
namespace Fenlario.NET.Sdk.Properties;

public abstract class PropertyValue : IEquatable<PropertyValue>
{
    /// <summary>
    /// Subclasses define equality; Equals(object) forwards here for any PropertyValue and returns
    /// false for anything else.
    /// </summary>
    public abstract bool Equals(PropertyValue? other);

    /// <inheritdoc />
    public sealed override bool Equals(object? obj) => obj is PropertyValue other && Equals(other);

    public abstract override int GetHashCode();

    public abstract override string ToString();

    public static PropertyValue FromDouble(double value) => new NumberPropertyValue(value);

    public static PropertyValue FromInt32(int value) => new IntegerPropertyValue(value);

    public static PropertyValue FromString(string value) => new StringPropertyValue(value);

    public static PropertyValue FromBoolean(bool value) => new BooleanPropertyValue(value);

    /// <summary>
    /// An int literal such as 5 becomes IntegerPropertyValue while 5.0 becomes NumberPropertyValue,
    /// which decides which As method works later.
    /// </summary>
    public static implicit operator PropertyValue(int    value) => FromInt32(value);
    public static implicit operator PropertyValue(double value) => FromDouble(value);
    public static implicit operator PropertyValue(string value) => FromString(value);
    public static implicit operator PropertyValue(bool   value) => FromBoolean(value);

    public double AsNumber()
    {
        // There is no widening: a value made from the int 3 throws here instead of returning 3.0.
        if (this is not NumberPropertyValue numberPropertyValue)
            throw PropertyValueException.ExpectedType("number");

        return numberPropertyValue.Value;
    }

    public int AsInteger()
    {
        if (this is not IntegerPropertyValue integerPropertyValue)
            throw PropertyValueException.ExpectedType("integer");

        return integerPropertyValue.Value;
    }

    public string AsString()
    {
        if (this is not StringPropertyValue stringPropertyValue)
            throw PropertyValueException.ExpectedType("string");

        return stringPropertyValue.Value;
    }

    public bool AsBoolean()
    {
        if (this is not BooleanPropertyValue booleanPropertyValue)
            throw PropertyValueException.ExpectedType("boolean");

        return booleanPropertyValue.Value;
    }
}
