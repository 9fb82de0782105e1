/*
 * SdkUsageException carrying a ValidationError; PropertyTransaction catches it to collect errors
 * without aborting.
 */
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Properties.Validation;

namespace Fenlario.NET.Sdk.Properties;

public class PropertyValueValidationException : SdkUsageException
{
    public ValidationError Error { get; }

    public PropertyValueValidationException(string message, ValidationError error) : base(message) => Error = error;
}
