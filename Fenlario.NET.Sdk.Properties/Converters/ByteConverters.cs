/*
 * Provides reading helpers for binary payloads and a converter for payloads that carry no data.
 * The reader extensions check for the end of the stream, read a block whose length comes from a
 * leading byte, and read up to a terminator byte. EmptyByteConverter ignores its input when
 * decoding and writes nothing when encoding. EmptyPayload holds the shared empty object and
 * recognises empty payloads.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Utilities;

namespace Fenlario.NET.Sdk.Properties.Converters {
    internal static class BinaryReaderExtensions {
        internal static bool IsEmpty(this BinaryReader reader) {
            var stream = reader.BaseStream;
            return stream.Position >= stream.Length;
        }

        /// <summary>
        /// The first byte gives the block length, from 0 to 255. For example, the bytes 03 41 42 43
        /// yield three bytes. A shorter read raises EndOfStreamException instead of returning
        /// partial data.
        /// </summary>
        internal static byte[] ReadPrefixed(this BinaryReader reader) {
            var length = reader.ReadByte();
            byte[] data = reader.ReadBytes(length);
            if (data.Length < length) {
                throw new EndOfStreamException();
            }

            return data;
        }

        /// <summary>
        /// The terminator is consumed but not returned. If the stream ends first, the bytes read so
        /// far are returned and no exception is raised.
        /// </summary>
        internal static byte[] ReadUntilOrDrain(this BinaryReader reader, byte end) {
            var bytes = new List<byte>();
            try {
                byte b;
                while ((b = reader.ReadByte()) != end) {
                    bytes.Add(b);
                }
            } catch (EndOfStreamException) {
            }

            return bytes.ToArray();
        }
    }

    internal class EmptyByteConverter : IByteConverter {
        public JsonNode Deserialize(BinaryReader bytes) {
            return EmptyPayload.Instance;
        }

        public void Serialize(JsonNode value, BinaryWriter bytes) {
        }
    }

    internal class EmptyPayload {
        public static readonly JsonObject Instance = new JsonObject();

        public static bool IsEmpty(JsonNode jsonNode) {
            // Both the shared instance and any other object with no properties count as empty.
            return jsonNode == Instance || jsonNode is JsonObject obj && obj.Count == 0;
        }
    }
}
