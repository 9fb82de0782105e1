/*
 * A broken "type" rule with the expected type name, which the validator passes in lower case, such
 * as "integer".
 */
namespace Fenlario.NET.Sdk.Properties.Validation;

public class TypeConstraint : ValueConstraint
{
    public TypeConstraint(string typeName) : base("type")
    {
        TypeName = typeName;
    }

    public string TypeName { get; }

    public override string ToString()
    {
        return $"Value should be of type {TypeName}";
    }
}
