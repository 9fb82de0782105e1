/*
 * Rewrites the source address of certain events so they appear to come from a chosen address. Only
 * battery status events, and boolean log events whose first data byte is the mute-state id, are
 * rewritten. All other packets, and packets already from that address, are returned unchanged.
 */
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.GNP.PacketTransforms;

internal class DongleAddressRemapper : IEventAddressRemapper
{
    private const byte MuteStateEventId = 0;
    private readonly Address desiredAddress;

    public DongleAddressRemapper(Address address)
    {
        desiredAddress = address;
    }

    public Packet RemapAddress(Packet packet)
    {
        if (packet.Source == desiredAddress || !IsBadEvent(packet))
        {
            return packet;
        }

        return SetDesiredAddress(packet);
    }

    private Packet SetDesiredAddress(Packet packet)
    {
        return new Packet(packet.Destination, desiredAddress, packet.PacketId, packet.Type, packet.Subcommand, packet.Data);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the length and first-byte checks apply only to
    /// EventBool.
    /// </summary>
    private static bool IsBadEvent(Packet ev)
    {
        return ev.Subcommand == StatusSubcommand.HsBattery
            || ev.Subcommand == LogSubcommand.EventBool && ev.Data.Length > 0 && ev.Data[0] == MuteStateEventId;
    }
}
