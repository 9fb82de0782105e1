/*
 * Passes the keyword "minLength" to its base; the unsigned limit cannot be negative, and 1 reads
 * "at least 1 character(s)".
 */
namespace Fenlario.NET.Sdk.Properties.Validation;

public class MinLengthConstraint : ValueConstraint
{
    public MinLengthConstraint(uint minLength) : base("minLength") => MinLength = minLength;

    public uint MinLength { get; }

    public override string ToString() => $"Value should be at least {MinLength} character(s)";
}
