using NAudio.CoreAudioApi;
using AudioBridge.Core.Models;

namespace AudioBridge.Core.Services;

public sealed partial class DeviceService
{
    /// <summary>
    /// Device lists are fetched on every refresh; logging only a changed list keeps the log
    /// readable while still recording each change. Render lists with and without disconnected
    /// devices count as different lists.
    /// </summary>
    private void LogDevices(string flow, IReadOnlyList<AudioDeviceInfo> devices, bool includeDisconnected)
    {
        var lines = devices.Select(device =>
            $"  {device.FriendlyName} (endpoint={device.EndpointId}, container={device.ContainerId}, vendor={device.VendorId}, product={device.ProductId}, default={device.IsDefault}, preferred={device.PreferredFriendlyName}, alternate={device.AlternateFriendlyName})");
        var snapshot = $"{flow} devices (includeDisconnected={includeDisconnected}, count={devices.Count}):{Environment.NewLine}{string.Join(Environment.NewLine, lines)}";
        var isRender = flow == "render";
        if (string.Equals(snapshot, isRender ? _lastRenderLogSnapshot : _lastCaptureLogSnapshot, StringComparison.Ordinal))
        {
            return;
        }

        if (isRender)
        {
            _lastRenderLogSnapshot = snapshot;
        }
        else
        {
            _lastCaptureLogSnapshot = snapshot;
        }

        _logger.Log(snapshot);
    }

    private static string? GetStringProperty(MMDevice device, PropertyKey key)
    {
        try
        {
            var store = device.Properties;
            return store.Contains(key) ? store[key]?.Value?.ToString() : null;
        }
        catch (Exception ex) when (IsDeviceAccessException(ex))
        {
            return null;
        }
    }
}
