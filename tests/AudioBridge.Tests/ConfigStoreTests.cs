using AudioBridge.Core.Models;
using AudioBridge.Core.Services;

namespace AudioBridge.Tests;

public sealed class ConfigStoreTests : IDisposable
{
    private readonly TempDirectory _dir = new();
    private readonly List<string> _log = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void SavedSettingsLoadBackAsWritten()
    {
        // The AudioBridge subfolder does not exist yet, so this also checks that Save creates it.
        var path = _dir.File(Path.Combine("AudioBridge", "config.json"));
        var store = new ConfigStore(_log.Add, path);
        var config = new BridgeConfiguration
        {
            Secondary = new AudioDeviceIdentifier { EndpointId = "{0.0.0.00000000}.{abc}", FriendlyName = "Headset", VendorId = "0B0E" },
            SecondaryLabel = "Gast",
            MicMonitorEnabled = true,
            MicMonitorVolumePercent = 35,
            SecondaryVolumePercent = 70,
            Mode = BridgeMode.BiDirectional,
            AdditionalSources = { new AdditionalSourceEntry { Device = new AudioDeviceIdentifier { EndpointId = "extra" }, VolumePercent = 40 } },
        };

        store.Save(config);
        // A second store reads from disk, so nothing is carried over in memory.
        var loaded = new ConfigStore(_log.Add, path).Load();

        // Save stamps LastUpdatedUtc on the object it was given.
        Assert.NotNull(config.LastUpdatedUtc);
        Assert.Equal("{0.0.0.00000000}.{abc}", loaded.Secondary?.EndpointId);
        Assert.Equal("0B0E", loaded.Secondary?.VendorId);
        // An unset device stays null and does not become an empty identifier.
        Assert.Null(loaded.Primary);
        Assert.Equal("Gast", loaded.SecondaryLabel);
        Assert.True(loaded.MicMonitorEnabled);
        Assert.Equal(35, loaded.MicMonitorVolumePercent);
        Assert.Equal(70, loaded.SecondaryVolumePercent);
        Assert.Equal(BridgeMode.BiDirectional, loaded.Mode);
        var source = Assert.Single(loaded.AdditionalSources);
        Assert.Equal("extra", source.Device?.EndpointId);
        Assert.Equal(40, source.VolumePercent);
        // No .tmp file may remain beside the config after a save.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp"));
    }

    [Fact]
    public void MissingFileGivesFirstRunSettingsWithoutLogging()
    {
        // A missing file is an ordinary first run, so nothing is logged.
        var loaded = new ConfigStore(_log.Add, _dir.File("none.json")).Load();

        AssertFirstRunSettings(loaded);
        Assert.Empty(_log);
    }

    /// <summary>
    /// Both broken JSON and a literal null must give the defaults instead of throwing or returning
    /// null.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void UnreadableFileGivesFirstRunSettings(string content)
    {
        var path = _dir.File("config.json");
        File.WriteAllText(path, content);

        AssertFirstRunSettings(new ConfigStore(_log.Add, path).Load());
    }

    [Fact]
    public void SavingOverAnExistingFileReplacesIt()
    {
        var path = _dir.File("config.json");
        var store = new ConfigStore(_log.Add, path);
        store.Save(new BridgeConfiguration { SecondaryVolumePercent = 10 });
        // The second save overwrites the existing file.
        store.Save(new BridgeConfiguration { SecondaryVolumePercent = 20 });

        Assert.Equal(20, store.Load().SecondaryVolumePercent);
    }

    private static void AssertFirstRunSettings(BridgeConfiguration config)
    {
        Assert.Null(config.Primary);
        Assert.Null(config.Secondary);
        // AdditionalSources is never null, so callers can iterate it without a null check.
        Assert.NotNull(config.AdditionalSources);
        Assert.Empty(config.AdditionalSources);
        Assert.Equal(BridgeMode.OneWay, config.Mode);
        Assert.False(config.MicMonitorEnabled);
    }
}
