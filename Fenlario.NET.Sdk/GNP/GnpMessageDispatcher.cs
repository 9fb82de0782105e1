/*
 * Sends GNP packets for one transport by wrapping their bytes in a GNP output action on that
 * transport. Non-event packets are sent while holding a GNP lock context for the transport id, and
 * events go out without taking the lock.
 */
using System;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.GNP;

internal class GnpMessageDispatcher : PacketDispatcherBase
{
    private readonly string transportId;
    private readonly ITransport transport;
    private readonly IGnpLock gnpLock;

    public GnpMessageDispatcher(string transportId, ITransport transport, IPacketListener packetListener, IGnpLock gnpLock) : base(packetListener)
    {
        this.transportId = transportId;
        this.transport = transport;
        this.gnpLock = gnpLock;
    }

    protected override Task DoSend(Packet packet)
    {
        transport.WriteAction(new ActionGnpOutput { TransportId = transportId, CommandData = packet.GetBytes() });
        return Task.CompletedTask;
    }


    protected override async Task<object> OnBeforeSend(Packet packet)
    {
        return packet.Type == PacketType.Event ? null : await gnpLock.CreateGnpLockContext(transportId);
    }

    /// <summary>
    /// Disposes the state when it is disposable, such as the lock context OnBeforeSend returns; the
    /// null state used for events is skipped.
    /// </summary>
    protected override Task OnAfterSend(object state)
    {
        (state as IDisposable)?.Dispose();
        return Task.CompletedTask;
    }
}
