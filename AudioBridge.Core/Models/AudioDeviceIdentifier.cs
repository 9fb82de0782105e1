namespace AudioBridge.Core.Models;

/// <summary>
/// What is remembered of a device so it can be found again after Windows renumbers its endpoints;
/// DeviceMatcher tries these from most to least specific.
/// </summary>
public sealed class AudioDeviceIdentifier
{
    public string? EndpointId { get; set; }

    public string? ContainerId { get; set; }

    public string? InstanceId { get; set; }

    public string? FriendlyName { get; set; }

    public string? VendorId { get; set; }

    public string? ProductId { get; set; }
}
