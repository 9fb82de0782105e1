/*
 * Lists Windows Core Audio render and capture endpoints through NAudio, looks them up by id,
 * checks default and active state, and re-raises endpoint change callbacks as .NET events. Each
 * query opens its own short-lived MMDeviceEnumerator and turns endpoints into AudioDeviceInfo
 * through ToInfo, which reads device properties, parses USB vendor and product ids, and asks the
 * two resolvers for a preferred name and a last-connected time. A separate enumerator holds the
 * NotificationSink registration from construction until Dispose. COM, invalid-operation and access
 * errors are logged and become empty, null or false results, while any call after Dispose throws
 * ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using AudioBridge.Core.Models;
using COMException = System.Runtime.InteropServices.COMException;

namespace AudioBridge.Core.Services;

public sealed partial class DeviceService : IDisposable
{
    /// <summary>
    /// Shared with the nested notification sink and both Fenlario and USB resolvers, so every device
    /// message lands in one log.
    /// </summary>
    private readonly FileLogger _logger;
    /// <summary>
    /// Receives the endpoint callbacks; it is registered in the constructor and unregistered in
    /// Dispose.
    /// </summary>
    private readonly NotificationSink _notificationSink;
    private readonly FenlarioSdkDeviceNameResolver _fenlarioNameResolver;
    private readonly UsbDeviceRegistryTimestampResolver _usbTimestampResolver;
    private bool _disposed;
    private string _lastRenderLogSnapshot;
    private string _lastCaptureLogSnapshot;

    /// <summary>
    /// Property keys (format id plus property index) read through GetStringProperty: ContainerId
    /// feeds the USB timestamp lookup, InstanceId feeds ParseVidPid, and the last four keys are the
    /// alternate-name candidates.
    /// </summary>
    private static readonly PropertyKey ContainerIdKey = new(
        new Guid("B3F8FA53-0004-438E-9003-51A46E139BFC"),
        3);

    private static readonly PropertyKey InstanceIdKey = new(
        new Guid("78C34FC8-104A-4ACA-9EA4-524D52996E57"),
        256);

    private static readonly PropertyKey DeviceFriendlyNameKey = new(
        new Guid("A45C254E-DF1C-4EFD-8020-67D146A850E0"),
        14);

    private static readonly PropertyKey DeviceInterfaceFriendlyNameKey = new(
        new Guid("026E516E-B814-414B-83CD-856D6FEF4822"),
        2);

    private static readonly PropertyKey BusReportedDescriptionKey = new(
        new Guid("540B947E-8B40-45BC-A8A2-6A0B894CBDA2"),
        4);

    private static readonly PropertyKey ContainerFriendlyNameKey = new(
        new Guid("8C7ED206-3F8A-4827-B3AB-AE9E1FAEFC6C"),
        123);
    /// <summary>
    /// Kept for the lifetime of the service only to hold the notification registration; every query
    /// method creates and disposes its own enumerator instead.
    /// </summary>
    private readonly MMDeviceEnumerator _notificationEnumerator = new();

    public DeviceService(FileLogger logger)
    {
        _logger = logger;
        _fenlarioNameResolver = new FenlarioSdkDeviceNameResolver(logger);
        _usbTimestampResolver = new UsbDeviceRegistryTimestampResolver(logger);
        _notificationSink = new NotificationSink(logger);
        // The service re-raises the sink's events with itself as sender, so subscribers never see
        // the private sink; default-change arguments pass through unchanged.
        _notificationSink.DevicesChanged += (_, _) => DevicesChanged?.Invoke(this, EventArgs.Empty);
        _notificationSink.DefaultDeviceChanged += (_, args) => DefaultDeviceChanged?.Invoke(this, args);
        // Registration comes last so both forwarding handlers are attached before the first
        // callback can arrive.
        _notificationEnumerator.RegisterEndpointNotificationCallback(_notificationSink);
    }

    public event EventHandler? DevicesChanged;

    public event EventHandler<DefaultDeviceChangedEventArgs>? DefaultDeviceChanged;

    /// <summary>
    /// includeDisconnected switches the state filter from Active to All; the default is taken for
    /// the Multimedia role.
    /// </summary>
    public IReadOnlyList<AudioDeviceInfo> GetRenderDevices(bool includeDisconnected = false)
    {
        // Called outside the try because ObjectDisposedException is an InvalidOperationException,
        // which the device access filter would turn into an empty list, and it must reach the caller.
        ThrowIfDisposed();

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var collection = enumerator.EnumerateAudioEndPoints(
                DataFlow.Render,
                includeDisconnected ? DeviceState.All : DeviceState.Active);
            // A failed default lookup yields an empty string, so no item is marked default but the
            // listing still proceeds.
            var defaultId = TryGetDefaultId(DataFlow.Render, Role.Multimedia);

            var result = new List<AudioDeviceInfo>();
            foreach (var device in collection)
            {
                // The per-device try means one unreadable endpoint is logged and skipped instead
                // of emptying the whole list.
                try
                {
                    result.Add(ToInfo(device, defaultId, _fenlarioNameResolver, _usbTimestampResolver));
                }
                catch (Exception ex) when (IsDeviceAccessException(ex))
                {
                    _logger.Log($"Render device info failed: {ex.Message}");
                }
                finally
                {
                    // Each endpoint is disposed after conversion whether or not it succeeded;
                    // ToInfo copies everything it needs into AudioDeviceInfo, so no COM object
                    // outlives the loop.
                    SafeDisposeDevice(device);
                }
            }
            LogDevices("render", result, includeDisconnected);
            return result;
        }
        catch (Exception ex) when (IsDeviceAccessException(ex))
        {
            _logger.Log($"Render device enumeration failed: {ex}");
            return Array.Empty<AudioDeviceInfo>();
        }
    }

    /// <summary>
    /// Only active capture endpoints are listed, and IsDefault follows the Communications default
    /// rather than the Multimedia one used for render.
    /// </summary>
    public IReadOnlyList<AudioDeviceInfo> GetCaptureDevices()
    {
        // Outside the try for the same reason as in GetRenderDevices.
        ThrowIfDisposed();

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var collection = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            var defaultId = TryGetDefaultId(DataFlow.Capture, Role.Communications);

            var result = new List<AudioDeviceInfo>();
            foreach (var device in collection)
            {
                try
                {
                    result.Add(ToInfo(device, defaultId, _fenlarioNameResolver, _usbTimestampResolver));
                }
                catch (Exception ex) when (IsDeviceAccessException(ex))
                {
                    _logger.Log($"Capture device info failed: {ex.Message}");
                }
                finally
                {
                    SafeDisposeDevice(device);
                }
            }
            LogDevices("capture", result, false);
            return result;
        }
        catch (Exception ex) when (IsDeviceAccessException(ex))
        {
            _logger.Log($"Capture device enumeration failed: {ex.Message}");
            return Array.Empty<AudioDeviceInfo>();
        }
    }

    /// <summary>
    /// The caller owns the returned MMDevice and must dispose it; a blank id returns null without
    /// touching the enumerator.
    /// </summary>
    public MMDevice? GetDeviceById(string endpointId, DataFlow flow)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(endpointId))
        {
            _logger.Log("GetDeviceById called with empty endpoint id");
            return null;
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDevice(endpointId);
            // An id of the other direction (for example a capture id requested as Render) is
            // logged, disposed here and reported as null, so callers only receive endpoints of the
            // requested flow.
            if (device is null || device.DataFlow != flow)
            {
                _logger.Log($"Device {endpointId} flow mismatch (expected {flow}, actual {device?.DataFlow})");
                device?.Dispose();
                return null;
            }

            return device;
        }
        catch (Exception ex) when (IsDeviceAccessException(ex))
        {
            _logger.Log($"GetDeviceById failed: {ex.Message}");
            return null;
        }
    }

    public AudioDeviceInfo? GetDefaultRenderDeviceInfo()
    {
        ThrowIfDisposed();

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // Passing the endpoint's own ID as defaultId makes IsDefault true on the returned
            // info.
            return ToInfo(device, device.ID, _fenlarioNameResolver, _usbTimestampResolver);
        }
        catch (Exception ex) when (IsDeviceAccessException(ex))
        {
            _logger.Log($"Failed to resolve default render endpoint: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns true only when the id resolves, matches the requested flow and has the Active state
    /// bit; blank ids and filtered lookup errors give false.
    /// </summary>
    public bool IsDeviceActive(string endpointId, DataFlow flow)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(endpointId))
        {
            return false;
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(endpointId);
            if (device.DataFlow != flow)
            {
                return false;
            }

            return device.State.HasFlag(DeviceState.Active);
        }
        catch (Exception ex) when (IsDeviceAccessException(ex))
        {
            _logger.Log($"IsDeviceActive failed: {ex.Message}");
            return false;
        }
    }

    public bool TrySetDefaultRenderDevice(string endpointId, out string? error)
    {
        ThrowIfDisposed();
        // The logger's Log method is passed as the callback, so policy-config messages land in the
        // same file; error comes straight from that call.
        return WindowsAudioPolicyConfig.TrySetDefaultRenderDevice(endpointId, _logger.Log, out error);
    }

    public bool TrySetDefaultCaptureDevice(string endpointId, out string? error)
    {
        ThrowIfDisposed();
        return WindowsAudioPolicyConfig.TrySetDefaultCaptureDevice(endpointId, _logger.Log, out error);
    }

    /// <summary>
    /// Converts a caller-owned device without disposing it; unlike the list methods, exceptions
    /// from ToInfo are not caught here.
    /// </summary>
    public AudioDeviceInfo CreateInfo(MMDevice device)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(device);

        // Render uses the Multimedia default and every other flow uses the Communications capture
        // default, matching the two list methods so IsDefault agrees with them.
        var defaultId = device.DataFlow == DataFlow.Render
            ? TryGetDefaultId(DataFlow.Render, Role.Multimedia)
            : TryGetDefaultId(DataFlow.Capture, Role.Communications);

        return ToInfo(device, defaultId, _fenlarioNameResolver, _usbTimestampResolver);
    }

    /// <summary>
    /// Static, so the resolvers are passed in explicitly; it only reads from the device and never
    /// disposes it.
    /// </summary>
    private static AudioDeviceInfo ToInfo(
        MMDevice device,
        string defaultId,
        FenlarioSdkDeviceNameResolver fenlarioNameResolver,
        UsbDeviceRegistryTimestampResolver usbTimestampResolver)
    {
        var containerId = GetStringProperty(device, ContainerIdKey);
        var instanceId = GetStringProperty(device, InstanceIdKey);
        var friendlyName = device.FriendlyName ?? string.Empty;
        var (vendorId, productId) = ParseVidPid(instanceId);
        // A device counts as Fenlario by name or by vendor id 0B0E, so a renamed headset is still
        // found through its USB id.
        var isFenlario = friendlyName.Contains("fenlario", StringComparison.OrdinalIgnoreCase) ||
                      (vendorId?.Equals("0B0E", StringComparison.OrdinalIgnoreCase) ?? false);
        // Alternate and preferred names are only looked up for Fenlario devices; others keep null.
        var alternateFriendlyName = isFenlario ? ResolveAlternateFriendlyName(device, friendlyName) : null;
        // Both extra name lookups are skipped for non-matching devices, which keep null for
        // AlternateFriendlyName and PreferredFriendlyName.
        var preferredFriendlyName = isFenlario ? fenlarioNameResolver.TryResolvePreferredName(vendorId, productId, friendlyName) : null;

        // The USB timestamp is resolved for every device from its container id, not only flagged
        // ones. IsDefault uses an ordinal comparison, so an empty defaultId from a failed lookup
        // matches only an empty ID.
        return new AudioDeviceInfo
        {
            EndpointId = device.ID,
            ContainerId = containerId,
            InstanceId = instanceId,
            FriendlyName = friendlyName,
            AlternateFriendlyName = alternateFriendlyName,
            PreferredFriendlyName = preferredFriendlyName,
            VendorId = vendorId,
            ProductId = productId,
            UsbLastConnectedUtc = usbTimestampResolver.TryResolveLastConnectedUtc(containerId),
            Flow = device.DataFlow,
            IsFenlario = isFenlario,
            IsDefault = string.Equals(device.ID, defaultId, StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Splits the instance id on backslashes and takes the first segment of at least 8 characters
    /// that starts with VID_ and contains PID_; the vendor id is the up-to-4 characters after VID_
    /// and the product id the up-to-4 characters after PID_. Example: a segment
    /// "VID_1234&amp;PID_ABCD&amp;MI_00" yields ("1234", "ABCD").
    /// </summary>
    private static (string? VendorId, string? ProductId) ParseVidPid(string? instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
        {
            return (null, null);
        }

        var parts = instanceId.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            if (!part.StartsWith("VID_", StringComparison.OrdinalIgnoreCase) ||
                !part.Contains("PID_", StringComparison.OrdinalIgnoreCase) ||
                part.Length < 8)
            {
                continue;
            }

            var vidLength = Math.Min(4, part.Length - 4);
            if (vidLength <= 0)
            {
                continue;
            }

            var vid = part.Substring(4, vidLength);
            var pidIndex = part.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
            string? pid = null;
            // When PID_ ends the segment the product id stays null: "VID_1234PID_" has length 12
            // and pidIndex 8, and since 8 + 4 is not less than 12 the result is ("1234", null).
            if (pidIndex >= 0 && pidIndex + 4 < part.Length)
            {
                var pidLength = part.Length - (pidIndex + 4);
                if (pidLength > 0)
                {
                    pid = part.Substring(pidIndex + 4, Math.Min(4, pidLength));
                }
            }

            return (vid, pid);
        }

        // No qualifying segment gives (null, null), which makes the vendor-id test in ToInfo
        // false.
        return (null, null);
    }

    /// <summary>
    /// Tries the container name, bus-reported description, interface name and device name in that
    /// order and returns the first survivor of the checks below, or null when none survives.
    /// </summary>
    private static string? ResolveAlternateFriendlyName(MMDevice device, string friendlyName)
    {
        var candidates = new[]
        {
            GetStringProperty(device, ContainerFriendlyNameKey),
            GetStringProperty(device, BusReportedDescriptionKey),
            GetStringProperty(device, DeviceInterfaceFriendlyNameKey),
            GetStringProperty(device, DeviceFriendlyNameKey)
        };

        foreach (var candidate in candidates)
        {
            var normalized = NormalizeFriendlyNameCandidate(candidate);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            // A candidate equal to FriendlyName, ignoring case, adds nothing as an alternate and
            // is skipped.
            if (string.Equals(normalized, friendlyName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Names mentioning "link 390" are only accepted when they also say "fenlario".
            if (normalized.Contains("link 390", StringComparison.OrdinalIgnoreCase) &&
                !normalized.Contains("fenlario", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return normalized;
        }

        return null;
    }

    /// <summary>
    /// Trims the value and rejects blank text, text starting with '@' and text wrapped in braces;
    /// for example "  {abc}  " gives null while " Headset " gives "Headset".
    /// </summary>
    private static string? NormalizeFriendlyNameCandidate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        if (normalized.StartsWith('@'))
        {
            return null;
        }

        if (normalized.StartsWith('{') && normalized.EndsWith('}'))
        {
            return null;
        }

        return normalized;
    }

    /// <summary>
    /// _disposed is set first so later calls throw even if unregistering fails; that failure is
    /// only logged, and the enumerator is disposed either way.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _notificationEnumerator.UnregisterEndpointNotificationCallback(_notificationSink);
        }
        catch (Exception ex) when (IsDeviceAccessException(ex))
        {
            _logger.Log($"Failed to unregister notification sink: {ex.Message}");
        }

        _notificationEnumerator.Dispose();
    }

    /// <summary>
    /// Returns an empty string when no default can be resolved, which ToInfo treats as no default
    /// device.
    /// </summary>
    private string TryGetDefaultId(DataFlow flow, Role role)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(flow, role);
            return device.ID;
        }
        catch (Exception ex) when (IsDeviceAccessException(ex))
        {
            _logger.Log($"Failed to resolve default {flow} endpoint: {ex.Message}");
            return string.Empty;
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// The single filter used by every catch in this class; any other exception type propagates to
    /// the caller.
    /// </summary>
    private static bool IsDeviceAccessException(Exception exception)
    {
        return exception is COMException or InvalidOperationException or UnauthorizedAccessException;
    }

    /// <summary>
    /// Swallows the same three exception types without logging; because it runs in a finally, an
    /// escaping exception here would replace the per-device result and abort the loop.
    /// </summary>
    private static void SafeDisposeDevice(MMDevice device)
    {
        try
        {
            device.Dispose();
        }
        catch (COMException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Logs every callback; additions, removals, state changes and default changes raise
    /// DevicesChanged, while property changes are only logged.
    /// </summary>
    private sealed class NotificationSink : IMMNotificationClient
    {
        private readonly FileLogger _logger;

        public NotificationSink(FileLogger logger)
        {
            _logger = logger;
        }

        public event EventHandler? DevicesChanged;

        public event EventHandler<DefaultDeviceChangedEventArgs>? DefaultDeviceChanged;

        public void OnDeviceAdded(string pwstrDeviceId)
        {
            _logger.Log($"Device added: {pwstrDeviceId}");
            DevicesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void OnDeviceRemoved(string pwstrDeviceId)
        {
            _logger.Log($"Device removed: {pwstrDeviceId}");
            DevicesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void OnDeviceStateChanged(string pwstrDeviceId, DeviceState dwNewState)
        {
            _logger.Log($"Device state changed: {pwstrDeviceId} -> {dwNewState}");
            DevicesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string pwstrDefaultDeviceId)
        {
            _logger.Log($"Default device changed: {flow}/{role} -> {pwstrDefaultDeviceId}");
            DefaultDeviceChanged?.Invoke(this, new DefaultDeviceChangedEventArgs(flow, role, pwstrDefaultDeviceId));
            // DefaultDeviceChanged fires before DevicesChanged, so subscribers to both see the
            // specific change first.
            DevicesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
            _logger.Log($"Device property changed: {pwstrDeviceId}");
        }
    }
}
