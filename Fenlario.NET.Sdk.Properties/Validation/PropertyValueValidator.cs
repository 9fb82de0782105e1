/*
 * Checks a property's JSON value against its schema and, on failure, throws
 * PropertyValueValidationException carrying a ValidationError with the broken constraints.
 * Evaluation results form a tree; GetBrokenConstraints walks it recursively, finds each error's
 * keyword in the schema at that node's evaluation path and turns it into a typed constraint.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Json.Pointer;
using Json.Schema;

namespace Fenlario.NET.Sdk.Properties.Validation;

internal class PropertyValueValidator : IPropertyValueValidator
{
    /// <summary>
    /// Hierarchical output keeps nested Details, which the recursive walk needs.
    /// </summary>
    private static readonly EvaluationOptions ValidationOptions = new()
    {
        OutputFormat = OutputFormat.Hierarchical
    };

    public PropertyValueValidator(JsonSchema valueSchema)
    {
        Schema = valueSchema;
    }

    public JsonSchema Schema { get; }

    public void Validate(PropertyValue value, JsonNode jsonValue)
    {
        EvaluationResults result = Schema.Evaluate(jsonValue, ValidationOptions);
        if (!result.IsValid)
        {
            ValueConstraint[] constraints = GetBrokenConstraints(result);
            var valueError = new ValidationError(value, constraints);
            throw new PropertyValueValidationException("The provided property value is invalid", valueError);
        }
    }

    private ValueConstraint[] GetBrokenConstraints(EvaluationResults result)
    {
        var errorDetails = (result.Errors
                ?.Select(error =>
                {
                    // error.Key names the failing keyword, looked up in the subschema at this
                    // node's evaluation path.
                    IJsonSchemaKeyword keyword = Schema.GetKeywordAt(result.EvaluationPath, error.Key)!;
                    return GetConstraint(keyword);
                }) ??
            Enumerable.Empty<ValueConstraint>())!;

        // This node's constraints come before its children's, depth first.
        return errorDetails
            .Concat(result.Details.SelectMany(GetBrokenConstraints))
            .ToArray();
    }

    private static ValueConstraint GetConstraint(IJsonSchemaKeyword keyword)
    {
        // Known keywords become typed constraints carrying their limit, and any other keyword
        // becomes a plain ValueConstraint named after it. Example: minimum 0 gives
        // MinimumConstraint(0.0).
        return keyword switch
        {
            MaxLengthKeyword maxLength => new MaxLengthConstraint(maxLength.Value),
            MinLengthKeyword minLength => new MinLengthConstraint(minLength.Value),
            MinimumKeyword minimum => new MinimumConstraint((double)minimum.Value),
            MaximumKeyword maximum => new MaximumConstraint((double)maximum.Value),
            TypeKeyword type => new TypeConstraint(type.Type.ToString().ToLowerInvariant()),
            EnumKeyword => new EnumConstraint(),
            _ => new ValueConstraint(SchemaKeywordRegistry.Keyword(keyword))
        };
    }
}
