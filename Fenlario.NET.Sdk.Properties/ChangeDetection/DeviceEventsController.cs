using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.Properties.ChangeDetection;

internal sealed class DeviceEventsController : IDeviceEventsController
{
    private static readonly Subcommand DeviceEventsSubcommand = Command.Device.GetSubcommand(ConfigChangeEvent.DeviceEventsSubCommandId);

    /// <summary>
    /// Configures and enables config change events from the device. Exceptions are caught in case the
    /// device does not support the subcommand and returns false.
    /// </summary>
    /// <returns>True if device supports config change events, otherwise false</returns>
    public async Task<bool> EnableConfigChangeEvents(IDevice device)
    {
        try
        {
            var gnpChannel = device.GetDefaultGnpChannel();
            var readDeviceEventCfgBytes = await gnpChannel.Read(DeviceEventsSubcommand);
            var deviceEvents = DeviceEvents.Parse(readDeviceEventCfgBytes.GetBytes());

            if (!deviceEvents.ConfigChangeEvent)
            {
                return false;
            }

            // The bytes just read are written straight back unchanged.
            await gnpChannel.Write(DeviceEventsSubcommand, readDeviceEventCfgBytes, gnpChannel.DefaultTimeout);
            return true;
        }
        catch (FeatureNotSupportedException)
        {
            return false;
        }
        catch (NackException)
        {
            return false;
        }
    }
}
