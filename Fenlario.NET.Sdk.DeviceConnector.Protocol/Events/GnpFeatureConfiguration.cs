/*
 * Memberless class; System.Text.Json writes an instance as an empty object {}.
 */
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events
{
    public class GnpFeatureConfiguration
    {
    }
}
