namespace Fenlario.NET.Sdk.Properties;

/// <summary>
/// The exception that is thrown when a property value extension (method/function/property) cannot be invoked or retrieved.
/// </summary>
[Serializable]
public class PropertyValueException : PropertyException
{
    public PropertyValueException(string message) : base(message) { }

    /// <summary>
    /// Shared by the As* accessors. valueType is the JSON type name, e.g. "number".
    /// </summary>
    internal static PropertyValueException ExpectedType(string valueType) => new PropertyValueException($"The property value does not represent a {valueType}");
}
