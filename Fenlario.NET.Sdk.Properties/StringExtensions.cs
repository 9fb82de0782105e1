/*
 * True when the string holds any non-whitespace character; null, empty and whitespace-only strings
 * give false.
 */
namespace Fenlario.NET.Sdk.Properties;

internal static class StringExtensions
{
    public static bool NotEmpty(this string s) => !string.IsNullOrWhiteSpace(s);
}
