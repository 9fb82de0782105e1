/*
 * Passes the keyword "minimum" to its base; the limit is a double, so a fractional bound such as
 * 0.5 prints as given.
 */
namespace Fenlario.NET.Sdk.Properties.Validation;

public class MinimumConstraint : ValueConstraint
{
    public MinimumConstraint(double minimum) : base("minimum") => Minimum = minimum;

    public double Minimum { get; }

    /// <inheritdoc />
    public override string ToString() => $"Value should not be less than {Minimum}";
}
