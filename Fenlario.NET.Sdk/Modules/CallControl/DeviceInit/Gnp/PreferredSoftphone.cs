/*
 * Wraps one preferred-softphone value as GNP packet data: Parse turns the first byte into the
 * enum, and Serialize writes it back as one byte.
 */
using Fenlario.NET.Sdk.GNP.Types;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.Modules.CallControl.DeviceInit.Gnp
{
    internal class PreferredSoftphone : PacketData
    {
        public PreferredSoftphone(DevicePreferredSoftphone value) => Value = value;
        /// <summary>
        /// Only data[0] is read, and an empty array throws.
        /// </summary>
        public static PreferredSoftphone Parse(byte[] data) => new PreferredSoftphone((DevicePreferredSoftphone)data[0]);
        public DevicePreferredSoftphone Value { get; }
        protected override byte[] Serialize() => new[] { (byte)Value };
    }
}
