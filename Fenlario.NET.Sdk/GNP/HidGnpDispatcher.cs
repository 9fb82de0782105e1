/*
 * Sends GNP packets over a HID channel by splitting each packet into output reports of the GNP
 * data usage. The constructor rejects any report whose usage page and usage are not the GNP data
 * ones. As with the transport dispatcher, non-event packets hold a GNP lock context for the
 * transport id while they are sent.
 */
using System;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.Comm.Hid;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.GNP;

internal class HidGnpDispatcher : PacketDispatcherBase
{
    private readonly string transportId;
    private readonly IHidIOChannel hidChannel;
    private readonly HidUsage report;
    private readonly IGnpLock gnpLock;

    public HidGnpDispatcher(string transportId, IHidIOChannel hidChannel, HidUsage report, IGnpLock gnpLock, IPacketListener listener) : base(listener)
    {
        if(report.UsagePage != UsagePage.GnProtocol.Id || report.Usage != Usage.GnProtocol.GnData.Id)
        {
            throw new ArgumentException("Invalid HID report for GNP communication.", nameof(report));
        }

        this.transportId = transportId;
        this.hidChannel = hidChannel;
        this.report = report;
        this.gnpLock = gnpLock;
    }

    protected override Task DoSend(Packet packet)
    {
        var bytes = packet.GetBytes();
        var sent = 0;
        // Each chunk is at most ReportSize bytes, so a 100-byte packet with a 64-byte report goes
        // out as a 64-byte output followed by a 36-byte output. Because this is a do-while loop,
        // an empty packet still sends one empty output.
        do
        {
            var sizeToCopy = Math.Min(bytes.Length - sent, report.ReportSize);
            var toSend = new byte[sizeToCopy];
            Array.Copy(bytes, sent, toSend, 0, sizeToCopy);
            sent += sizeToCopy;
            hidChannel.Output(Usage.GnProtocol.GnData, toSend);
        } while (sent < bytes.Length);

        return Task.CompletedTask;
    }

    protected override async Task<object> OnBeforeSend(Packet packet)
    {
        return packet.Type == PacketType.Event ? null : await gnpLock.CreateGnpLockContext(transportId);
    }

    protected override Task OnAfterSend(object state)
    {
        (state as IDisposable)?.Dispose();
        return Task.CompletedTask;
    }
}
