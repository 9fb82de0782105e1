/*
 * Value for an empty payload: all instances are equal and share one type-based hash, and the
 * translator returns Instance.
 */
namespace Fenlario.NET.Sdk.Properties;

public class UnitPropertyValue : PropertyValue
{
    public static readonly UnitPropertyValue Instance = new UnitPropertyValue();

    /// <inheritdoc />
    public override bool Equals(PropertyValue? other) => other is UnitPropertyValue;

    /// <inheritdoc />
    public override int GetHashCode() => typeof(UnitPropertyValue).GetHashCode();

    /// <inheritdoc />
    public override string ToString() => "Empty value.";
}
