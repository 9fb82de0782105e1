using NAudio.CoreAudioApi;

namespace AudioBridge.Core.Models;

/// <summary>
/// A copy of an endpoint's values taken while the device was open, so it can be kept and shown
/// after the device itself is disposed.
/// </summary>
public sealed class AudioDeviceInfo
{
    public string EndpointId { get; set; } = string.Empty;

    public string? ContainerId { get; set; }

    public string? InstanceId { get; set; }

    public string FriendlyName { get; set; } = string.Empty;

    public string? AlternateFriendlyName { get; set; }

    public string? PreferredFriendlyName { get; set; }

    public string? VendorId { get; set; }

    public string? ProductId { get; set; }

    public DateTime? UsbLastConnectedUtc { get; set; }

    public DataFlow Flow { get; set; }

    public bool IsFenlario { get; set; }

    public bool IsDefault { get; set; }
}
