using AudioBridge.App.Services;
using AudioBridge.Core.Models;

namespace AudioBridge.Tests;

public sealed class DeviceDisplayNameHelperTests
{
    private const string EndpointId = "{0.0.0.00000000}.{a1b2c3d4-e5f6-7890-abcd-ef1234567890}";

    [Fact]
    public void TwoHeadsetsWithOneNameAreToldApartByTheirIds()
    {
        var first = new AudioDeviceInfo { EndpointId = EndpointId, FriendlyName = "Headset", InstanceId = @"USB\VID_0B0E&PID_2222\7&1A2B3C&0&0001" };
        var second = new AudioDeviceInfo { EndpointId = EndpointId, FriendlyName = "Headset", InstanceId = @"USB\VID_0B0E&PID_2222\7&FFEE99&0&0002" };

        // Name and endpoint id are the same, so only the instance-id suffix tells the two apart.
        Assert.Equal("Headset (0001)", DeviceDisplayNameHelper.GetDisplayName(first));
        Assert.Equal("Headset (0002)", DeviceDisplayNameHelper.GetDisplayName(second));
    }

    /// <summary>
    /// A null instance id falls back to the endpoint id, while whitespace alone gives the
    /// placeholder UNBEKANNT. Suffixes are upper-cased.
    /// </summary>
    [Theory]
    [InlineData(null, "567890")]
    [InlineData("ROOT\\MEDIA\\12345", "2345")]
    [InlineData("xyz_wq-rt", "YZWQRT")]
    [InlineData("x-ab", "AB")]
    [InlineData(" ", "UNBEKANNT")]
    public void SuffixComesFromTheLastHexRunOfTheInstanceOrEndpointId(string? instanceId, string suffix)
    {
        var device = new AudioDeviceInfo { EndpointId = EndpointId, FriendlyName = "Lautsprecher", InstanceId = instanceId };

        Assert.Equal($"Lautsprecher ({suffix})", DeviceDisplayNameHelper.GetDisplayName(device));
    }

    /// <summary>
    /// The preferred name is trimmed and replaces the friendly name. The trimmed alternate name is
    /// appended unless the friendly name already holds it, ignoring case.
    /// </summary>
    [Theory]
    [InlineData(" Fenlario Voyager ", "Link", "Kopfhörer", "Fenlario Voyager")]
    [InlineData(null, " Fenlario Link ", "Kopfhörer", "Kopfhörer (Fenlario Link)")]
    [InlineData(null, "Fenlario Link", "Kopfhörer (FENLARIO LINK)", "Kopfhörer (FENLARIO LINK)")]
    public void PreferredNameWinsAndAlternateNameIsAddedOnce(string? preferred, string? alternate, string friendly, string expectedName)
    {
        var device = new AudioDeviceInfo
        {
            EndpointId = EndpointId,
            FriendlyName = friendly,
            PreferredFriendlyName = preferred,
            AlternateFriendlyName = alternate,
        };

        Assert.Equal($"{expectedName} (567890)", DeviceDisplayNameHelper.GetDisplayName(device));
    }
}
