/*
 * Reboots a device over its default GNP channel in two steps: it reads the config-mode permission,
 * then writes the end-config-mode command. A refusal, whether a zero permission byte or an
 * AccessDenied NACK, throws a DeviceStateException before the second step is sent.
 */
using System;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GnProtocol;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Maintenance;

public class DeviceRebooter : IDeviceRebooter
{
    /// <inheritdoc/>
    public async Task Reboot(IDevice device)
    {
        var gnpChannel = device.GetDefaultGnpChannel();
        await EnterConfigMode(gnpChannel);
        await EndConfigMode(gnpChannel);
    }

    private static async Task EnterConfigMode(IDefaultGnpChannel gnpChannel)
    {
        try
        {
            // The permission is the first byte of the reply: nonzero allows, zero refuses.
            var isAllowed = await gnpChannel
                .Read(DeviceSubcommand.GetConfigModePermission)
                .Deserialize(data => data[0] != 0);

            if (!isAllowed)
            {
                throw DenyRebootException;
            }
        }
        catch (NackException e) when (e.Nack == NackSubcommand.AccessDenied)
        {
            // An AccessDenied NACK is treated like a zero permission byte; other NACKs and errors
            // propagate unchanged.
            throw DenyRebootException;
        }
    }

    private static Task EndConfigMode(IDefaultGnpChannel gnpChannel) =>
        gnpChannel.Write(DeviceSubcommand.EndConfigMode);

    /// <summary>
    /// A new instance is built on each access, so no exception object is shared between throws.
    /// </summary>
    private static DeviceStateException DenyRebootException =>
        new DeviceStateException("The device refused to reboot. It may be in a call.");
}
