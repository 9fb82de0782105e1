/*
 * Root of the JSON config file. Each section starts with its default object, so omitted sections
 * still yield usable settings.
 */
namespace Fenlario.NET.Sdk.Configuration.ConfigFile
{
   internal class SdkConfiguration
   {
      public TransportLoggingConfiguration TransportLogging { get; set; } = new TransportLoggingConfiguration();
      public DeviceConnectorConfiguration DeviceConnector { get; set; } = new DeviceConnectorConfiguration();
      public GnpConfiguration Gnp { get; set; } = new GnpConfiguration();
   }
}
