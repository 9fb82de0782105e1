/*
 * Assembles GNP packets from a HID channel's input reports, keeping only reports of the GNP data
 * usage. Dispose can be called more than once and disposes the packet assembler only the first
 * time.
 */
using System;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Comm.Hid;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.GNP;

internal sealed class HidGnpListener : IPacketListener, IDisposable
{
    private readonly PacketAssembler packetAssembler;
    private bool disposed;

    public HidGnpListener(IHidIOChannel hidChannel)
    {
        packetAssembler = new PacketAssembler(hidChannel.InputReports
            .Where(report => report.Usage == Usage.GnProtocol.GnData)
            .Select(report => report.Data)
        );
    }

    public IObservable<Packet> ReceivedPackets => packetAssembler.Packets;

    public void Dispose()
    {
        if(disposed)
        {
            return;
        }

        // The flag is set before disposing, so a repeated call returns early.
        disposed = true;
        packetAssembler.Dispose();
    }
}
