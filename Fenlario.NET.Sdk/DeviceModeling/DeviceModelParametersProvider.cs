/*
 * Supplies model parameters for a device by reading them over GNP, or returns null when the device
 * lacks GNP support.
 */
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.DeviceModeling;

public class DeviceModelParametersProvider : IDeviceModelParametersProvider
{
    public async Task<IDeviceModelParameters> GetDeviceModelParameters(IDevice device)
    {
        return device.SupportsGnp() ? await GnpDeviceModelParameters.Create(device) : null;
    }
}
