using AudioBridge.Core.Models;
using AudioBridge.Core.Services;

namespace AudioBridge.Tests;

public sealed class DeviceMatcherTests
{
    /// <summary>
    /// Both headsets share their name and vendor, so only container, instance or product id can
    /// tell them apart.
    /// </summary>
    private static readonly AudioDeviceInfo Speakers = Device("ep-speakers", "Lautsprecher", container: "c-1", instance: @"USB\VID_1111&PID_0001\1", vendor: "1111", product: "0001");
    private static readonly AudioDeviceInfo HeadsetA = Device("ep-a", "Headset", container: "c-2", instance: @"USB\VID_0B0E&PID_2222\A", vendor: "0B0E", product: "2222");
    private static readonly AudioDeviceInfo HeadsetB = Device("ep-b", "Headset", container: "c-3", instance: @"USB\VID_0B0E&PID_3333\B", vendor: "0B0E", product: "3333");
    private static readonly AudioDeviceInfo[] Devices = { Speakers, HeadsetA, HeadsetB };

    [Fact]
    public void SavedListenerIsFoundAgainAfterItsEndpointIdChanged()
    {
        // The container id matches despite different case ("C-3" against "c-3").
        var saved = new AudioDeviceIdentifier { EndpointId = "ep-old", ContainerId = "C-3", FriendlyName = "Headset" };
        var log = new List<string>();

        Assert.Same(HeadsetB, DeviceMatcher.Match(saved, Devices, log.Add));
        // This asserts the log prefix, so changing that text breaks the test.
        Assert.Contains(log, line => line.StartsWith("Matched by container id", StringComparison.Ordinal));
    }

    [Fact]
    public void EachTierIsTriedFromMostToLeastSpecific()
    {
        // Endpoint id beats a container id that points elsewhere.
        Assert.Same(HeadsetA, DeviceMatcher.Match(new() { EndpointId = "EP-A", ContainerId = "c-3" }, Devices));
        // Instance ids compare case-insensitively.
        Assert.Same(HeadsetB, DeviceMatcher.Match(new() { InstanceId = @"usb\vid_0b0e&pid_3333\b" }, Devices));
        Assert.Same(HeadsetB, DeviceMatcher.Match(new() { VendorId = "0b0e", ProductId = "3333" }, Devices));
        // Friendly names are the last tier and also ignore case.
        Assert.Same(Speakers, DeviceMatcher.Match(new() { FriendlyName = "LAUTSPRECHER" }, Devices));
    }

    [Fact]
    public void BlankProductIdMatchesTheVendorsFirstDevice()
    {
        // A blank product id accepts any product of the vendor, and list order decides.
        Assert.Same(HeadsetA, DeviceMatcher.Match(new() { VendorId = "0B0E" }, Devices));
    }

    [Theory]
    [InlineData(" 0 ")]
    [InlineData("")]
    public void PlaceholderContainerIdsNeverMatch(string placeholder)
    {
        // Every device here carries the same placeholder. Letting it match would make all of them
        // match.
        var devices = new[] { Device("ep-x", "X", container: placeholder), Device("ep-y", "Y", container: placeholder) };

        Assert.Null(DeviceMatcher.Match(new() { ContainerId = placeholder, FriendlyName = "Y" }, devices.Take(1).ToList(), allowFallback: false));
        // The friendly-name tier finds Y; the placeholder never picks X.
        Assert.Same(devices[1], DeviceMatcher.Match(new() { ContainerId = placeholder, FriendlyName = "Y" }, devices));
    }

    [Fact]
    public void NoMatchFallsBackToTheFirstDeviceOnlyWhenAllowed()
    {
        var unknown = new AudioDeviceIdentifier { EndpointId = "gone", FriendlyName = "Fremd" };

        // The fallback is the first device in the list. A null identifier falls back too, but an
        // empty list gives null either way.
        Assert.Same(Speakers, DeviceMatcher.Match(unknown, Devices));
        Assert.Null(DeviceMatcher.Match(unknown, Devices, allowFallback: false));
        Assert.Same(Speakers, DeviceMatcher.Match(null, Devices));
        Assert.Null(DeviceMatcher.Match(null, Devices, allowFallback: false));
        Assert.Null(DeviceMatcher.Match(unknown, Array.Empty<AudioDeviceInfo>()));
    }

    /// <summary>
    /// Internal so that other test classes can reuse it.
    /// </summary>
    internal static AudioDeviceInfo Device(string endpoint, string name, string? container = null, string? instance = null, string? vendor = null, string? product = null) =>
        new() { EndpointId = endpoint, FriendlyName = name, ContainerId = container, InstanceId = instance, VendorId = vendor, ProductId = product };
}
