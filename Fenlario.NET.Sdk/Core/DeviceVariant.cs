/*
 * Describes a device model as a type group, a one-byte identifier and an optional configuration
 * byte, read from a byte message and shown as dash-separated hex.
 */
using Fenlario.NET.Sdk.Core.Types;
using System;
using System.Linq;

namespace Fenlario.NET.Sdk.Core
{
    public class DeviceVariant : IEquatable<DeviceVariant>
    {
        public DeviceVariant(DeviceType typeGroup, byte typeIdentifier, byte? configurationVariant = null)
        {
            Type = typeGroup;
            Id = typeIdentifier;
            ConfigurationVariant = configurationVariant;
        }

        public DeviceType Type { get; }
        public byte Id { get; }
        public byte? ConfigurationVariant { get; }

        public string HexForm
        {
            get
            {
                // Example: type value 2, Id 0x1A and configuration 5 give "02-1A-05"; without a
                // configuration it is "02-1A".
                var hexForm = $"{(byte)Type:X02}-{Id:X02}";
                if (ConfigurationVariant != null)
                {
                    hexForm += "-" + $"{(byte)ConfigurationVariant:X02}";
                }
                return hexForm;
            }
        }

        /// <summary>
        /// A ready-made value of DeviceType.Any with identifier 0xFF; Equals treats it like any
        /// other value, matching only that exact type and identifier.
        /// </summary>
        public static DeviceVariant Any { get; } = new DeviceVariant(DeviceType.Any, 0xFF);

        internal static DeviceVariant Deserialize(byte[] bytes)
        {
            var type = (DeviceType)bytes[1];
            var identifier = bytes[2];
            // The configuration byte is read only when the first byte exceeds 2, so a three-byte
            // array is enough otherwise; the first byte itself is not kept.
            byte? configurationVariant = bytes[0] > 2 ? bytes[3] : null;
            return new DeviceVariant(type, identifier, configurationVariant);
        }
        public override string ToString() => this.HexForm;

        #region Equality

        /// <summary>
        /// ConfigurationVariant is ignored, so "02-1A" and "02-1A-05" compare equal; GetHashCode
        /// likewise uses only Type and Id.
        /// </summary>
        public bool Equals(DeviceVariant? other)
        {
            return other != null
                   && other.Type == Type
                   && other.Id == Id;
        }

        public override bool Equals(object? obj)
        {
            return this.Equals(obj as DeviceVariant);
        }

        public override int GetHashCode()
        {
            var hashCode = -1324594315;
            hashCode = hashCode * -1521134295 + Type.GetHashCode();
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            return hashCode;
        }
        #endregion

    }
}
