/*
 * Passes the keyword "maxLength" to its base; a limit of 10 reads "Value should be at most 10
 * characters".
 */
namespace Fenlario.NET.Sdk.Properties.Validation;

public class MaxLengthConstraint : ValueConstraint
{
    public MaxLengthConstraint(uint maxLength) : base("maxLength") => MaxLength = maxLength;

    public uint MaxLength { get; }

    public override string ToString() => $"Value should be at most {MaxLength} characters";
}
