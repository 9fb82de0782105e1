/*
 * Low-level stream helpers for the length-prefixed framing: exact-length reads, a little-endian
 * 32-bit integer read, and a whole-array write.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Port
{
    internal static class StreamExtensions
    {
        public static async Task<byte[]> ReadExactlyAsync(this Stream stream, int size, CancellationToken cancellationToken)
        {
            var buffer = new byte[size];
            var offset = 0;
            // ReadAsync may return fewer bytes than asked, so loop until the buffer is full; a
            // size of 0 returns an empty array without reading.
            while (offset < size)
            {
                int read = await stream.ReadAsync(buffer, offset, size - offset, cancellationToken);
                // Zero bytes means the stream ended mid-read; StreamProtocolPort turns this
                // EndOfStreamException into OtherEndClosedStreamException.
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                offset += read;
            }

            return buffer;
        }

        public static async Task<int> ReadLittleEndianIntAsync(this Stream stream, CancellationToken cancellationToken)
        {
            var bytes = await stream.ReadExactlyAsync(sizeof(int), cancellationToken);
            // Least significant byte first: bytes 05 01 00 00 give 261.
            return BinaryPrimitives.ReadInt32LittleEndian(bytes);
        }

        public static Task WriteBytesAsync(this Stream stream, byte[] bytes, CancellationToken cancellationToken)
        {
            return stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
        }
    }
}
