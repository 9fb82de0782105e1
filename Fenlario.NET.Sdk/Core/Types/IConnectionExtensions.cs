/*
 * Reports whether the connection has a channel of type IDefaultGnpChannel, discarding the channel
 * itself.
 */
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.GNP;

namespace Fenlario.NET.Sdk.Core.Types
{
    internal static class IConnectionExtensions
    {
        public static bool HasGnpSupport(this IConnection connection) => connection.TryGetChannel<IDefaultGnpChannel>(out _);
    }
}
