/*
 * Wires the generic port and serializer into the two ends of the protocol: the SDK end reads
 * EventBase messages and writes ActionBase ones, the device connector end the reverse. Each
 * serializer is one shared instance whose converter handles only the type that end reads.
 */
using System.Diagnostics;
using System.IO;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Port;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol
{
    public static class Serializers
    {
        public static readonly IProtocolSerializer<EventBase, ActionBase> SdkEndSerializer =
            new ProtocolSerializer<EventBase, ActionBase>(JsonSerializers.EventConverter);

        public static readonly IProtocolSerializer<ActionBase, EventBase> DeviceConnectorEndSerializer =
            new ProtocolSerializer<ActionBase, EventBase>(JsonSerializers.ActionConverter);
    }

    public class StreamDeviceConnectorEndPort : StreamProtocolPort<ActionBase, EventBase>
    {
        public StreamDeviceConnectorEndPort(Stream input, Stream output) : base(input, output, Serializers.DeviceConnectorEndSerializer, "SDK")
        {
        }

        /// <summary>
        /// Uses this process's own standard input and output, for a device connector talking to its
        /// parent over stdio.
        /// </summary>
        public StreamDeviceConnectorEndPort() : this(System.Console.OpenStandardInput(), System.Console.OpenStandardOutput())
        {
        }
    }

    public class StreamSdkEndPort : StreamProtocolPort<EventBase, ActionBase>
    {
        public StreamSdkEndPort(Stream input, Stream output) : base(input, output, Serializers.SdkEndSerializer, "device connector")
        {
        }

        /// <summary>
        /// Reads the child's standard output and writes its standard input; the process must have
        /// been started with both streams redirected, or accessing them throws.
        /// </summary>
        public StreamSdkEndPort(Process deviceConnectorSubProcess) : this(deviceConnectorSubProcess.StandardOutput.BaseStream, deviceConnectorSubProcess.StandardInput.BaseStream)
        {
        }
    }
}
