/*
 * Picks the device from a list that best matches a stored identifier, trying weaker keys in a
 * fixed order: endpoint id, container id, instance id, vendor and product id, then friendly name.
 * Within each tier the first device in list order wins, and all comparisons ignore case. If
 * nothing matches, or no identifier is given, the first device, if any, is returned unless
 * allowFallback is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AudioBridge.Core.Models;

namespace AudioBridge.Core.Services;

public static class DeviceMatcher
{
    public static AudioDeviceInfo? Match(AudioDeviceIdentifier? preferred, IReadOnlyList<AudioDeviceInfo> devices, Action<string>? log = null, bool allowFallback = true)
    {
        ArgumentNullException.ThrowIfNull(devices);

        var deviceCount = devices.Count;

        // With an empty list the result is null whatever allowFallback says.
        if (preferred is null || deviceCount == 0)
        {
            if (!allowFallback)
            {
                log?.Invoke("No preferred device, returning none.");
                return null;
            }

            var fallback = deviceCount > 0 ? devices[0] : null;
            log?.Invoke($"No preferred device, returning {(fallback is null ? "none" : DescribeDevice(fallback))}.");
            return fallback;
        }

        log?.Invoke($"Matching preferred device: {DescribeIdentifier(preferred)} against {devices.Count} candidates.");

        var matched = FirstMatch("endpoint id", d => string.Equals(d.EndpointId, preferred.EndpointId, StringComparison.OrdinalIgnoreCase));
        if (matched is not null)
        {
            return matched;
        }

        // Container and instance ids count only when both sides hold a meaningful value, so two
        // devices both reporting "0" or a blank id are never paired on that key.
        matched = FirstMatch("container id", d => HasMeaningfulAssociationId(preferred.ContainerId) &&
            HasMeaningfulAssociationId(d.ContainerId) &&
            string.Equals(d.ContainerId, preferred.ContainerId, StringComparison.OrdinalIgnoreCase));
        if (matched is not null)
        {
            return matched;
        }

        matched = FirstMatch("instance id", d => HasMeaningfulAssociationId(preferred.InstanceId) &&
            HasMeaningfulAssociationId(d.InstanceId) &&
            string.Equals(d.InstanceId, preferred.InstanceId, StringComparison.OrdinalIgnoreCase));
        if (matched is not null)
        {
            return matched;
        }

        // Vendor must be present and equal on both sides; product is compared only when the stored
        // identifier has one. Example: stored vendor ABCD with no product matches the first ABCD
        // device of any product.
        matched = FirstMatch("vendor/product id", d => !string.IsNullOrWhiteSpace(preferred.VendorId) &&
            !string.IsNullOrWhiteSpace(d.VendorId) &&
            string.Equals(d.VendorId, preferred.VendorId, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(preferred.ProductId) ||
                string.Equals(d.ProductId, preferred.ProductId, StringComparison.OrdinalIgnoreCase)));
        if (matched is not null)
        {
            return matched;
        }

        matched =
            FirstMatch("friendly name", d => !string.IsNullOrWhiteSpace(preferred.FriendlyName) &&
                string.Equals(d.FriendlyName, preferred.FriendlyName, StringComparison.OrdinalIgnoreCase)) ??
            (allowFallback && deviceCount > 0 ? devices[0] : null);

        log?.Invoke(matched is null
            ? "No device matched preferred criteria."
            : $"Falling back to first available device: {DescribeDevice(matched)}");

        return matched;

        // Local helper sharing devices and log with Match; it logs only on a hit and returns null
        // otherwise.
        AudioDeviceInfo? FirstMatch(string reason, Func<AudioDeviceInfo, bool> predicate)
        {
            var match = devices.FirstOrDefault(predicate);
            if (match is not null)
            {
                log?.Invoke($"Matched by {reason}: {DescribeDevice(match)}");
            }

            return match;
        }
    }

    private static string DescribeDevice(AudioDeviceInfo device) =>
        $"{device.FriendlyName} (endpoint={device.EndpointId}, container={device.ContainerId}, instance={device.InstanceId}, vendor={device.VendorId}, product={device.ProductId})";

    private static string DescribeIdentifier(AudioDeviceIdentifier identifier) =>
        $"{identifier.FriendlyName ?? "<no friendly>"} (endpoint={identifier.EndpointId}, container={identifier.ContainerId}, instance={identifier.InstanceId}, vendor={identifier.VendorId}, product={identifier.ProductId})";

    /// <summary>
    /// Trimming means " 0 " is treated as absent too.
    /// </summary>
    private static bool HasMeaningfulAssociationId(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        !string.Equals(value.Trim(), "0", StringComparison.OrdinalIgnoreCase);
}
