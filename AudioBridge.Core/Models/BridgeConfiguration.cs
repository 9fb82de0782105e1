namespace AudioBridge.Core.Models;

/// <summary>
/// The settings saved by ConfigStore. A new instance holds the first-run settings, because a
/// missing or unreadable file loads as one.
/// </summary>
public sealed class BridgeConfiguration
{
    public AudioDeviceIdentifier? Primary { get; set; }

    public AudioDeviceIdentifier? Secondary { get; set; }

    public string? PrimaryLabel { get; set; }

    public string? SecondaryLabel { get; set; }

    public bool MicMonitorEnabled { get; set; }

    public int MicMonitorVolumePercent { get; set; } = 50;

    public int SecondaryVolumePercent { get; set; } = 100;

    public bool ApplySecondaryVolumeOnStart { get; set; }

    public BridgeMode Mode { get; set; } = BridgeMode.OneWay;

    /// <summary>
    /// Never null after construction, so callers can read Count without a check.
    /// </summary>
    public List<AdditionalSourceEntry> AdditionalSources { get; set; } = new();

    public DateTimeOffset? LastUpdatedUtc { get; set; }
}

/// <summary>
/// An extra render device whose loopback is mixed into the listener's stream.
/// </summary>
public sealed class AdditionalSourceEntry
{
    public AudioDeviceIdentifier? Device { get; set; }

    public int VolumePercent { get; set; } = 100;
}
