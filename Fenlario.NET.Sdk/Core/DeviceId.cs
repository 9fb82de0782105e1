/*
 * Builds a device identity string from a vendor number and one or more serial numbers, and
 * compares identities case-insensitively by that string alone.
 */
using System;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ConnectionDetection.Gnp;

namespace Fenlario.NET.Sdk.Core
{
    public sealed class DeviceId : IDeviceId, IEquatable<DeviceId>, IEquatable<IDeviceId>
    {
        public string Id { get; }

        internal DeviceId(int vendorId, params string[] serialNumbers)
        {
            // Sorting first means the same serial numbers given in any order produce the same Id.
            Array.Sort(serialNumbers, StringComparer.OrdinalIgnoreCase);
            // Example: vendor 255 with serials "b" and "A" gives "00FF:A:b"; with no serials it is
            // "00FF:".
            Id = $"{vendorId:X4}:{string.Join(":", serialNumbers)}";
        }

        #region Equality
        public bool Equals(DeviceId? other)
        {
            return other != null &&
                   string.Equals(this.Id, other.Id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only another DeviceId can match, so any other IDeviceId, such as a TransportDeviceId
        /// with the same text, compares unequal.
        /// </summary>
        public bool Equals(IDeviceId? other)
        {
            return this.Equals(other as DeviceId);
        }

        public override bool Equals(object? obj)
        {
            return this.Equals(obj as DeviceId);
        }
        /// <summary>
        /// Object.Equals returns true for two nulls and false for a single null before it reaches
        /// Equals.
        /// </summary>
        public static bool operator ==(DeviceId? a, DeviceId? b)
        {
            return Object.Equals(a, b);
        }

        public static bool operator !=(DeviceId? a, DeviceId? b)
        {
            return !Object.Equals(a, b);
        }
        #endregion

        public override string ToString()
        {
            return Id;
        }

        public override int GetHashCode()
        {
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(Id);
        }
    }
}
