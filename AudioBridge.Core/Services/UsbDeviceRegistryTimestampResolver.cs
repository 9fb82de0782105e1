using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace AudioBridge.Core.Services;

/// <summary>
/// Finds when a USB device was last connected: Windows rewrites the device's instance key under
/// Enum\USB when the device arrives, and that key carries the device's container id, so the key's
/// last write time is the arrival time.
/// </summary>
internal sealed class UsbDeviceRegistryTimestampResolver
{
    /// <summary>
    /// Enum\USB holds one key per vendor/product pair, and below each of those one key per device
    /// instance.
    /// </summary>
    private const string UsbEnumKeyPath = @"SYSTEM\CurrentControlSet\Enum\USB";
    private readonly FileLogger _logger;

    public UsbDeviceRegistryTimestampResolver(FileLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Several interfaces of one device share its container id; the latest of their times is the
    /// last connection.
    /// </summary>
    public DateTime? TryResolveLastConnectedUtc(string? containerId)
    {
        if (string.IsNullOrWhiteSpace(containerId))
        {
            return null;
        }

        // Braces and surrounding spaces are dropped so "{abc}" and "abc" compare equal; the
        // registry value gets the same treatment before comparing.
        var wanted = containerId.Trim().Trim('{', '}');
        // Only access, I/O and platform failures become null here; any other exception reaches the
        // caller.
        try
        {
            using var usbKey = Registry.LocalMachine.OpenSubKey(UsbEnumKeyPath, false);
            if (usbKey is null)
            {
                return null;
            }

            DateTime? latest = null;
            foreach (var deviceKeyName in usbKey.GetSubKeyNames())
            {
                using var deviceKey = usbKey.OpenSubKey(deviceKeyName, false);
                // A key listed a moment ago may already be gone when it is opened, so a null key
                // is skipped.
                if (deviceKey is null)
                {
                    continue;
                }

                foreach (var instanceKeyName in deviceKey.GetSubKeyNames())
                {
                    using var instanceKey = deviceKey.OpenSubKey(instanceKeyName, false);
                    // A missing or non-string ContainerID skips the instance. Ids compare
                    // case-insensitively.
                    if (instanceKey?.GetValue("ContainerID") is not string value ||
                        !string.Equals(value.Trim().Trim('{', '}'), wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // RegistryKey has no last-write time of its own, so its handle goes to
                    // RegQueryInfoKey.
                    var written = GetLastWriteTimeUtc(instanceKey.Handle);
                    // A failed query on one instance yields null and leaves the best time from the
                    // others in place.
                    if (written is not null && (latest is null || written > latest))
                    {
                        latest = written;
                    }
                }
            }

            // Null when no instance carries the container id.
            return latest;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            _logger.Log($"USB registry lookup failed for container {containerId}: {ex.Message}");
            return null;
        }
    }

    private static DateTime? GetLastWriteTimeUtc(SafeRegistryHandle handle)
    {
        var result = RegQueryInfoKey(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out var lastWriteTime);
        // Any nonzero result is a Win32 error code. A FILETIME counts 100 ns ticks in UTC.
        return result == 0 ? DateTime.FromFileTimeUtc(lastWriteTime) : null;
    }

    /// <summary>
    /// Every field except the last-write time is passed as a null pointer, so only that time is
    /// filled in.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryInfoKey(
        SafeRegistryHandle key,
        IntPtr className,
        IntPtr classNameLength,
        IntPtr reserved,
        IntPtr subKeyCount,
        IntPtr maxSubKeyLength,
        IntPtr maxClassLength,
        IntPtr valueCount,
        IntPtr maxValueNameLength,
        IntPtr maxValueLength,
        IntPtr securityDescriptorLength,
        out long lastWriteTime);
}
