/*
 * Builds a device's model parameters (product id, variant, firmware version) by querying the
 * device over its default GNP channel. Create reads the variant first and then the version,
 * awaiting each in turn on the same channel. The variant command depends on the device's role. A
 * base device reached at the base address first tries a base-specific identification command and
 * falls back to the standard type command when the device reports the feature unsupported. Every
 * other device uses the standard command directly.
 */
using System;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.DeviceModeling;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GNP.Serialization;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.DeviceModeling;

public class GnpDeviceModelParameters(int pid, DeviceVariant variant, Version firmwareVersion) : IDeviceModelParameters
{
    public Version FirmwareVersion { get; } = firmwareVersion;
    public int ProductId { get; } = pid;
    public DeviceVariant Variant { get; } = variant;

    internal static async Task<GnpDeviceModelParameters> Create(IDevice device)
    {
        var gnpChannel = device.GetDefaultGnpChannel();
        var variant = await ReadVariant(device, gnpChannel);
        // The version reply is a length-prefixed UTF-8 string, and Version.Parse throws if the
        // text is not a valid version, so Create fails instead of returning partial parameters.
        var version = await gnpChannel
            .Read(IdentSubcommand.Version)
            .Deserialize(d =>
            {
                var value = StringSerialization.ParseLengthPrefixedString(d);
                return Version.Parse(value);
            });

        return new GnpDeviceModelParameters(device.ProductId, variant, version);
    }


    private static async Task<DeviceVariant> ReadVariant(IDevice device, IDefaultGnpChannel gnpChannel)
    {
        return IsBase(device.Type, gnpChannel.Address) ? await ReadBaseVariant(gnpChannel) : await ReadStandardVariant(gnpChannel);
    }

    private static async Task<DeviceVariant> ReadBaseVariant(IDefaultGnpChannel gnpChannel)
    {
        try
        {
            // Some base variants answers a dedicated command for their variant. Others are forwarding the "normal" variant command to the device.
            // Try the base-specific variant command here, as it will tell us more details about the base / combination.
            return await ReadVariantFromCommand(gnpChannel, IdentSubcommand.PrimHsType);
        }
        catch (FeatureNotSupportedException)
        {
            // Fall back to retrieving the variant the "normal" way
            return await ReadStandardVariant(gnpChannel);
        }
    }

    private static Task<DeviceVariant> ReadStandardVariant(IDefaultGnpChannel gnpChannel) => ReadVariantFromCommand(gnpChannel, IdentSubcommand.Type);

    private static Task<DeviceVariant> ReadVariantFromCommand(IDefaultGnpChannel gnpChannel, Subcommand variantSubcommand) =>
        gnpChannel
            .Read(variantSubcommand)
            .Deserialize(DeviceVariant.Deserialize);

    /// <summary>
    /// Both conditions are required: a base-type device reached at any other address is read like a
    /// standard device.
    /// </summary>
    internal static bool IsBase(DeviceType deviceType, Address address)
    {
        return deviceType == DeviceType.Base && address == Address.Base;
    }
}
