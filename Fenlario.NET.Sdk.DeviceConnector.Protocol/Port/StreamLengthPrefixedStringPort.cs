/*
 * Frames strings on a pair of streams: each message is a 4-byte little-endian length followed by
 * that many UTF-8 bytes. Read takes one frame from input; Write sends one to output under a
 * semaphore so concurrent writers never interleave one message's prefix with another's body. Read
 * takes no lock.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Port
{
    internal class StreamLengthPrefixedStringPort
    {
        private readonly Stream input;
        private readonly Stream output;
        private readonly SemaphoreSlim mutex = new SemaphoreSlim(1);

        public StreamLengthPrefixedStringPort(Stream input, Stream output)
        {
            this.input = input;
            this.output = output;
        }

        public async Task<string> Read(CancellationToken cancellationToken)
        {
            var length = await input.ReadLittleEndianIntAsync(cancellationToken);
            byte[] data = await input.ReadExactlyAsync(length, cancellationToken);
            return Encoding.UTF8.GetString(data);
        }

        public async Task Write(string str, CancellationToken cancellationToken)
        {
            // The prefix counts bytes, not characters: "hé" is 3 UTF-8 bytes, so the prefix is 03
            // 00 00 00.
            byte[] utf8 = Encoding.UTF8.GetBytes(str);
            byte[] length = new byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(length, utf8.Length);
            // The prefix is built before waiting, so the lock is held only for the writes and the
            // flush.
            await mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await output.WriteBytesAsync(length, cancellationToken);
                await output.WriteBytesAsync(utf8, cancellationToken);
                // Flush so the frame reaches the peer now rather than sitting in a buffer.
                await output.FlushAsync(cancellationToken);
            }
            finally
            {
                mutex.Release();
            }
        }
    }
}
