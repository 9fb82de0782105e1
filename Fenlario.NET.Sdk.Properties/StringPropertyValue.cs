/*
 * Wraps a string; equality compares Value ordinally via ==, and ToString returns the raw text
 * without quotes.
 */
namespace Fenlario.NET.Sdk.Properties;

public class StringPropertyValue : PropertyValue
{
    public StringPropertyValue(string value) => Value = value;

    public string Value { get; }

    public override bool Equals(PropertyValue? other) => other is StringPropertyValue otherValue && otherValue.Value == Value;

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value;
}
