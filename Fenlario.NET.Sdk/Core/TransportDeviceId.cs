/*
 * Wraps an identifier string supplied by the transport and compares it case-insensitively under
 * the invariant culture.
 */
using System;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ConnectionDetection.Gnp;
using Fenlario.NET.Sdk.DeviceConnection;
namespace Fenlario.NET.Sdk.Core
{
    internal class TransportDeviceId : IDeviceId, IEquatable<TransportDeviceId>, IEquatable<IDeviceId>
    {
        public TransportDeviceId(string id)
        {
            this.Id = id;
        }

        public string Id { get; }

        public override string ToString() => Id;

        #region Equality

        public override bool Equals(object? obj)
        {
            return this.Equals(obj as TransportDeviceId);
        }

        /// <summary>
        /// Only another TransportDeviceId can match; a DeviceId with identical text compares
        /// unequal.
        /// </summary>
        public bool Equals(IDeviceId? other)
        {
            return this.Equals(other as TransportDeviceId);
        }

        public bool Equals(TransportDeviceId? other)
        {
            return other != null
                && string.Equals(this.Id, other.Id, StringComparison.InvariantCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Uses the same comparer as Equals, so ids that differ only in case share a hash code.
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(Id);
        }

        #endregion
    }
}
