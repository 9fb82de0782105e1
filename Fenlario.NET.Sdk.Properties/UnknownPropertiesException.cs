using System.Runtime.Serialization;

namespace Fenlario.NET.Sdk.Properties;

/// <summary>
/// The exception that is thrown when a property name cannot be resolved
/// </summary>
[Serializable]
public class UnknownPropertiesException : PropertyException
{
    /// <summary>
    /// Names of properties that were not recognized.
    /// </summary>
    public IReadOnlyList<string> PropertyNames { get; }

    /// <summary>
    /// Constructs a new <see cref="UnknownPropertiesException"/>.
    /// </summary>
    /// <param name="propertyNames">The names of properties that were not recognized.</param>
    public UnknownPropertiesException(params string[] propertyNames) : base("Unknown property names: " + string.Join(", ", propertyNames)) => PropertyNames = propertyNames;

    /// <summary>
    /// Constructs a new <see cref="UnknownPropertiesException"/>.
    /// </summary>
    /// <param name="propertyNames">The names of properties that were not recognized.</param>
    public UnknownPropertiesException(IEnumerable<string> propertyNames) : this(propertyNames.ToArray()) { }

    /// <summary>
    /// Constructs a new <see cref="UnknownPropertiesException"/> with a specified error message and a reference to the inner exception
    /// </summary>
    /// <param name="message">The string that describes the error</param>
    /// <param name="innerException">The inner exception</param>
    public UnknownPropertiesException(string message, Exception innerException) :
        base(message, innerException)
    { }

    /// <summary>
    /// Constructs a new <see cref="UnknownPropertiesException"/> from serialized data
    /// </summary>
    /// <param name="info"><see cref="SerializationInfo"/></param>
    /// <param name="ctx"><see cref="StreamingContext"/></param>
    protected UnknownPropertiesException(SerializationInfo info, StreamingContext ctx) : base(info, ctx) { }
}
