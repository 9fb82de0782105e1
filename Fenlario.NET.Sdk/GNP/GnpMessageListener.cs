/*
 * Turns raw GNP input from the device connector into packets for a single transport. Only GnpInput
 * events whose transport id matches are kept. Their command bytes are fed to a packet assembler,
 * and the input stream ends when the disconnect monitor signals a disconnect.
 */
using System;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.ConnectionDetection;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.GNP;

internal class GnpMessageListener : IPacketListener
{
    private readonly PacketAssembler packetAssembler;

    public GnpMessageListener(IDisconnectMonitor disconnectMonitor, ITransport transport, string transportId)
    {
        packetAssembler = new PacketAssembler(transport.DeviceConnectorEvents
            .OfType<EventGnpInput>()
            .Where(x => x.TransportId == transportId)
            .Select(message => message.CommandData)
            .TakeUntil(disconnectMonitor.Disconnect));
    }

    public IObservable<Packet> ReceivedPackets => packetAssembler.Packets;
}
