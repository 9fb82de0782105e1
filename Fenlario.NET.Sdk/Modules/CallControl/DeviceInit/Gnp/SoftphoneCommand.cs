/*
 * Supplies the configuration subcommand used to read and write the preferred softphone.
 */
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.Modules.CallControl.DeviceInit.Gnp
{
    internal static class SoftphoneCommand
    {
        internal static Subcommand PreferredSoftphone() => Command.Config.GetSubcommand(34);
    }
}
