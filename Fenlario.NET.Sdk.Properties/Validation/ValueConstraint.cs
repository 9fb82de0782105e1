/*
 * A broken schema rule named after its keyword; subclasses such as TypeConstraint override
 * ToString with a specific message.
 */
namespace Fenlario.NET.Sdk.Properties.Validation;

public class ValueConstraint
{
    public ValueConstraint(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public override string ToString()
    {
        return $"Value does not meet the {Name} constraint.";
    }
}
