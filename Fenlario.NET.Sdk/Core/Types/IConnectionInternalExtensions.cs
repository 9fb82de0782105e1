/*
 * Two checks on an internal connection: whether it has an IGnpCommunicationChannel, and whether
 * its parent's device is a dongle.
 */
using Fenlario.NET.Sdk.GNP;

namespace Fenlario.NET.Sdk.Core.Types
{
    internal static class IConnectionInternalExtensions
    {
        public static bool SupportsGnp(this IConnectionInternal connection) => connection.HasChannel<IGnpCommunicationChannel>();
        /// <summary>
        /// False when there is no parent or the parent has no device.
        /// </summary>
        public static bool ConnectedThroughDongle(this IConnectionInternal connection) => connection.ParentConnection?.Device?.Type == DeviceType.Dongle;
    }
}
