/*
 * Passes the keyword "enum" to its base; the message gives no list of allowed values.
 */
namespace Fenlario.NET.Sdk.Properties.Validation;

public class EnumConstraint : ValueConstraint
{
    public EnumConstraint() : base("enum") { }

    /// <inheritdoc />
    public override string ToString() => "Value is not a valid enum value";
}
