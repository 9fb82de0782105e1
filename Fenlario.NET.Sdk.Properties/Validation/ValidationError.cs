/*
 * Pairs the property value that failed validation with the constraints it broke; the params array
 * lets callers pass any number of them.
 */
namespace Fenlario.NET.Sdk.Properties.Validation;

public class ValidationError
{
    public ValidationError(PropertyValue value, params ValueConstraint[] constraints)
    {
        Value = value;
        Constraints = constraints;
    }

    public PropertyValue Value { get; }
    public ValueConstraint[] Constraints { get; }
}
