/*
 * Validates a GNP list payload whose first byte reports how many bytes follow it.
 */
namespace Fenlario.NET.Sdk.GNP.Serialization;

internal static class ListSerialization
{
    public static void CheckLength(byte[] bytes, byte? minimumLength = null)
    {
        var reportedLength = bytes[0];
        var actualLength = bytes.Length - 1;
        // A reported length of zero is rejected, but trailing bytes beyond the reported length are
        // allowed: [3, a, b, c, d] passes, while [3, a, b] and [0] throw.
        if (reportedLength < 1 || actualLength < reportedLength)
        {
            throw new InvalidPayloadException($"Length in GNP payload prefix: {reportedLength}, actual: {actualLength}");
        }
        if (minimumLength is { } && reportedLength < minimumLength)
        {
            throw new InvalidPayloadException($"Expected length: {minimumLength}, actual: {actualLength}");
        }
    }
}
