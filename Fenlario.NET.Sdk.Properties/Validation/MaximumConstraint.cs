/*
 * Passes the keyword "maximum" to its base; ToString prints the limit as given, e.g. 5 yields "not
 * be greater than 5".
 */
namespace Fenlario.NET.Sdk.Properties.Validation;

public class MaximumConstraint : ValueConstraint
{
    public MaximumConstraint(double maximum) : base("maximum") => Maximum = maximum;

    public double Maximum { get; }

    /// <inheritdoc />
    public override string ToString() => $"Value should not be greater than {Maximum}";
}
