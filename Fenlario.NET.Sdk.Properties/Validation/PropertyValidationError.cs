/*
 * Pairs a property with the rejected value and the constraints it broke; the ValidationError
 * overload copies value and constraints from the error, as PropertyTransaction does when Apply
 * fails validation.
 */
namespace Fenlario.NET.Sdk.Properties.Validation;

public class PropertyValidationError
{
    public PropertyValidationError(IProperty property, ValidationError error) : this(property, error.Value, error.Constraints)
    { }

    public PropertyValidationError(IProperty property, PropertyValue value, params ValueConstraint[] constraints)
    {
        Property = property;
        Value = value;
        Constraints = constraints;
    }

    public IProperty Property { get; }

    public PropertyValue Value { get; }

    public ValueConstraint[] Constraints { get; }
}
