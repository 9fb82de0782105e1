/*
 * Builds a device label of the form name (SUFFIX), taking the name from the device's friendly-name
 * fields in priority order and the suffix from the short upper-case tail of its instance id, or of
 * its endpoint id when there is no instance id.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AudioBridge.Core.Models;

namespace AudioBridge.App.Services;

internal static class DeviceDisplayNameHelper
{
    private static readonly Regex HexChunkRegex = new(@"[0-9a-fA-F]+", RegexOptions.Compiled);

    public static string GetDisplayName(AudioDeviceInfo device)
    {
        ArgumentNullException.ThrowIfNull(device);

        var name = GetEffectiveFriendlyName(device);
        var suffix = BuildSuffix(device.InstanceId ?? device.EndpointId);
        return $"{name} ({suffix})";
    }

    private static string GetEffectiveFriendlyName(AudioDeviceInfo device)
    {
        if (!string.IsNullOrWhiteSpace(device.PreferredFriendlyName))
        {
            return device.PreferredFriendlyName.Trim();
        }

        // Used only without a preferred name: the alternate is appended in parentheses unless
        // already present, ignoring case, e.g. Speakers with USB Audio gives Speakers (USB Audio).
        if (!string.IsNullOrWhiteSpace(device.AlternateFriendlyName))
        {
            var alternate = device.AlternateFriendlyName.Trim();
            var alternateToken = $"({alternate})";
            if (device.FriendlyName.Contains(alternateToken, StringComparison.OrdinalIgnoreCase))
            {
                return device.FriendlyName;
            }

            return $"{device.FriendlyName} {alternateToken}";
        }

        return device.FriendlyName;
    }

    private static string BuildSuffix(string? rawId)
    {
        if (string.IsNullOrWhiteSpace(rawId))
        {
            return "UNBEKANNT";
        }

        // Use the last hexadecimal token to avoid generic {0.0.0.00000000} and currency-sign noise.
        var tokenMatch = HexChunkRegex
            .Matches(rawId)
            .LastOrDefault()
            ?.Value;

        // Matches hold only hex digits, so removing dashes and underscores matters only when
        // nothing matched and the whole id is used.
        var token = (tokenMatch ?? rawId)
            .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase);

        // Keeps 6 characters when there are 6 or more, 4 when there are 4 or 5, otherwise the
        // whole token; e.g. 12345 gives 2345.
        var suffix = token.Length switch
        {
            >= 6 => token[^6..],
            >= 4 => token[^4..],
            _ => token,
        };

        return suffix.ToUpper(CultureInfo.InvariantCulture);
    }
}
