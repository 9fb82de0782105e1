/*
 * GNP settings from the config file; the source address defaults to Address.Pc.
 */
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.Configuration.ConfigFile
{
   internal class GnpConfiguration
   {
      public Address SourceAddress { get; set; } = Address.Pc;
   }
}
