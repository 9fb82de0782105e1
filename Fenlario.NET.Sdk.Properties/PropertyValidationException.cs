/*
 * Exception whose Message appends the JSON node being validated, pretty-printed, below the given
 * text.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenlario.NET.Sdk.Properties;

/// <summary>
/// Thrown when validation of a JSON-instance against a JSON-schema has failed
/// </summary>
[Serializable]
public class PropertyValidationException : PropertyException
{
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions { WriteIndented = true };

    /// <inheritdoc />
    public override string Message { get; }

    public PropertyValidationException(string message, JsonNode contextJson) : base(message)
    {
        var contextJsonString = contextJson.ToJsonString(SerializerOptions);

        var messageBuilder = new StringBuilder();
        messageBuilder.AppendLine(message);
        messageBuilder.AppendLine("at JSON node:");
        messageBuilder.AppendLine(contextJsonString);

        // For the message "too large", the result reads "too large", then "at JSON node:", then
        // the indented JSON, each on its own line; the base exception keeps only the plain
        // message.
        Message = messageBuilder.ToString();
    }
}
