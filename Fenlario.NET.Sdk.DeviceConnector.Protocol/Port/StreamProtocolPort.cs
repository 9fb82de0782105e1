/*
 * Typed message port: Read pulls one length-prefixed string from the framing layer and
 * deserializes it as TRead, and Write serializes a TWrite and sends it as one frame. The peer name
 * given at construction appears only in the error raised when input ends.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Port
{
    public class StreamProtocolPort<TRead, TWrite> : IStreamProtocolPort<TRead, TWrite>
    {
        private readonly StreamLengthPrefixedStringPort port;
        private readonly IProtocolSerializer<TRead, TWrite> serializer;
        private string otherEndName;

        public StreamProtocolPort(Stream input, Stream output, IProtocolSerializer<TRead, TWrite> serializer, string otherEndName)
        {
            this.port = new StreamLengthPrefixedStringPort(input, output);
            this.serializer = serializer;
            this.otherEndName = otherEndName;
        }

        /// <summary>
        /// End of input becomes OtherEndClosedStreamException; malformed messages surface as
        /// whatever the serializer throws, such as InvalidMessageException.
        /// </summary>
        public async Task<TRead> Read(CancellationToken cancellationToken = default)
        {
            try
            {
                string input = await port.Read(cancellationToken);
                return serializer.Deserialize(input);
            }
            catch (EndOfStreamException)
            {
                // With otherEndName "device connector" this reads "The device connector has closed
                // its stream...".
                throw new OtherEndClosedStreamException(
                    $"The {otherEndName} has closed its stream. It likely means it has terminated.");
            }
        }

        public Task Write(TWrite input, CancellationToken cancellationToken = default)
        {
            string json = serializer.Serialize(input);
            return port.Write(json, cancellationToken);
        }
    }
}
