using System.Runtime.Serialization;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Properties;

/// <summary>
/// The exception that is thrown during property transaction errors
/// </summary>
[Serializable]
public sealed class PropertyTransactionException : FenlarioException
{
    /// <summary>
    /// Represents the set of commands that was not fully processed.
    /// </summary>
    public IReadOnlyList<PropertyApplication> Uncommitted { get; }

    /// <summary>
    /// Defaults to empty, so constructors that take no validation errors never leave it null.
    /// </summary>
    public IReadOnlyList<Validation.PropertyValidationError> ValidationErrors { get; } = Array.Empty<Validation.PropertyValidationError>();

    /// <summary>
    /// The property/value assignments that failed to commit.
    /// </summary>
    [Obsolete("This property is obsolete and may be removed in a future version.")]
    public IEnumerable<(IProperty, PropertyValue)> FailedToCommit => Uncommitted.Select(a => a.ToTuple());

    /// <summary>
    /// Constructs a new <see cref="PropertyTransactionException"/>.
    /// </summary>
    /// <param name="message">The message describing the exception.</param>
    /// <param name="innerException">An exception that led to this <see cref="PropertyTransactionException"/>.</param>
    /// <param name="failedToCommit">The property/value assignments that failed to commit.</param>
    internal PropertyTransactionException(string      message, Exception innerException, IEnumerable<PropertyApplication> failedToCommit,
                                          IEnumerable<Validation.PropertyValidationError> validationErrors)
        : base(message, innerException)
    {
        // The transaction passes its lazy Uncommitted sequence, so it is read at the moment of
        // failure.
        Uncommitted      = failedToCommit.AsReadonlyList();
        ValidationErrors = validationErrors.AsReadonlyList();
    }

    /// <summary>
    /// Used at the end of Commit, when only validation errors occurred and there is no inner
    /// exception.
    /// </summary>
    internal PropertyTransactionException(string message, IEnumerable<PropertyApplication> failedToCommit,
                                          IEnumerable<Validation.PropertyValidationError> validationErrors)
        : base(message)
    {
        Uncommitted      = failedToCommit.AsReadonlyList();
        ValidationErrors = validationErrors.AsReadonlyList();
    }

    /// <summary>
    /// Constructs a new <see cref="PropertyTransactionException"/>.
    /// </summary>
    /// <param name="message">The message describing the exception.</param>
    /// <param name="innerException">An exception that led to this <see cref="PropertyTransactionException"/>.</param>
    /// <param name="failedToCommit">The property/value assignments that failed to commit.</param>
    internal PropertyTransactionException(string message, Exception innerException, IEnumerable<PropertyApplication> failedToCommit)
        : base(message, innerException)
        => Uncommitted = failedToCommit.AsReadonlyList();

    /// <summary>
    /// Used when the transaction was already committed or config mode was refused. ValidationErrors
    /// stays empty.
    /// </summary>
    internal PropertyTransactionException(string message, IEnumerable<PropertyApplication> failedToCommit)
        : base(message)
        => Uncommitted = failedToCommit.AsReadonlyList();

    /// <summary>
    /// Restores only the base exception data. Uncommitted and ValidationErrors are not read from
    /// the serialized info.
    /// </summary>
    private PropertyTransactionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}
