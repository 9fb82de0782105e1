/*
 * Converts unsigned integers to and from little-endian GNP bytes.
 */
using System.Buffers.Binary;

namespace Fenlario.NET.Sdk.GNP.Serialization;

internal static class UintSerialization
{
    public static ushort ParseUint16(byte[] bytes)
    {
        return BinaryPrimitives.ReadUInt16LittleEndian(bytes);
    }

    public static byte[] SerializeUint8(int number)
    {
        return new[] { (byte)number };
    }

    /// <summary>
    /// Values outside 0 to 65535 throw OverflowException from the checked cast; 0x1234 becomes
    /// [0x34, 0x12].
    /// </summary>
    public static byte[] SerializeUint16(int number)
    {
        var value = checked((ushort)number);
        var bytes = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        return bytes;
    }
}
