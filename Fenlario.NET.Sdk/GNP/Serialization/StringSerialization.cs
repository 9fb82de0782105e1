/*
 * Encodes and decodes UTF-8 strings for GNP payloads in two forms. One form puts a one-byte length
 * before the bytes; the other ends the bytes with a zero terminator.
 */
using System.Linq;
using System.Text;

namespace Fenlario.NET.Sdk.GNP.Serialization
{
    internal static class StringSerialization
    {
        public static string ParseLengthPrefixedString(byte[] data)
        {
            var reportedLength = data[0];
            var actualLength = data.Length - 1;
            if (actualLength < reportedLength)
            {
                throw new InvalidPayloadException($"Expected length: {reportedLength}, actual: {actualLength}");
            }
            // Bytes after the reported length are ignored, so [2, 0x41, 0x42, 0x43] decodes to
            // "AB".
            var content = data.Skip(1).Take(reportedLength).ToArray();
            return Encoding.UTF8.GetString(content);
        }

        public static string ParseNullTerminatedString(byte[] bytes)
        {
            // Decoding stops at the first zero byte, or at the end of the array when there is
            // none.
            var content = bytes.TakeWhile(x => x != 0).ToArray();
            return Encoding.UTF8.GetString(content);
        }

        public static byte[] SerializeLengthPrefixedString(string data)
        {
            var utf8Encoded = Encoding.UTF8.GetBytes(data);
            var payload = new byte[utf8Encoded.Length + 1];
            // The limit of 56 includes the prefix byte, which leaves at most 55 UTF-8 bytes.
            // Checking it before the cast also keeps the length within one byte.
            if (payload.Length > 56)
            {
                throw new InvalidPayloadException("UTF-8 representation out of bounds (56)");
            }
            payload[0] = (byte)utf8Encoded.Length;
            if (utf8Encoded.Length != 0)
            {
                System.Array.Copy(utf8Encoded, 0, payload, 1, utf8Encoded.Length);
            }
            return payload;
        }

        public static byte[] SerializeNullTerminatedString(string data)
        {
            if (data.Length == 0)
            {
                return new byte[1]; // Length: 1 byte (null-terminator)
            }

            // A terminator is appended only when it is missing, so a string already ending in \0
            // is not terminated twice.
            if (data[data.Length - 1] != '\0')
            {
                data = $"{data}\0";
            }
            var utfEncoded = Encoding.UTF8.GetBytes(data);
            // The limit of 57 applies to the encoded bytes including the terminator, not to
            // characters.
            if (utfEncoded.Length > 57)
            {
                throw new InvalidPayloadException("Provided string must be less than 57 characters long");
            }
            return utfEncoded;
        }
    }
}
