/*
 * Converts GNP booleans to and from a single byte, with 0 for false and 1 for true.
 */
namespace Fenlario.NET.Sdk.GNP.Serialization
{
    internal static class BoolSerialization
    {
        /// <summary>
        /// Only the first byte is read. Any other value throws InvalidPayloadException, and an
        /// empty array throws on the index access.
        /// </summary>
        public static bool ParseBool(byte[] input)
        {
            return input[0] switch
            {
                0 => false,
                1 => true,
                _ => throw new InvalidPayloadException($"Deserializing bool: expected either 0x00 or 0x01, but found: 0x{input[0]:X02}"),
            };
        }

        public static byte[] SerializeBool(bool input)
        {
            return new byte[] { input ? (byte)1 : (byte)0 };
        }
    }
}
