/*
 * Parses Device-events packets into the list of Config subcommands they report as changed, and
 * tests whether any subcommand of interest is among them.
 */
using System.Collections.Generic;
using System.Linq;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.Properties.ChangeDetection;

internal class ConfigChangeEvent
{
    public const byte DeviceEventsSubCommandId = 0x4C;

    public static readonly Subcommand DeviceEvents = Command.Device.GetSubcommand(DeviceEventsSubCommandId);

    private ConfigChangeEvent(IEnumerable<Subcommand> subcommands)
    {
        Subcommands = subcommands.ToArray();
    }

    public IReadOnlyList<Subcommand> Subcommands { get; }

    public static ConfigChangeEvent? TryParse(Packet packet)
    {
        if (packet.Subcommand != DeviceEvents)
            return null;

        // first data byte contains event type. check bit nr 2 (config change event)
        if (!IsConfigChangeEvent(packet.Data[0]))
            return null;

        // Bytes after the event-type byte are Config subcommand ids. For data 0x04, a, b the bit-2
        // test passes and the event lists Config a and Config b.
        return new ConfigChangeEvent(packet.Data.Skip(1).Select(s => Command.Config.GetSubcommand(s)));
    }

    private static bool IsConfigChangeEvent(byte eventId)
    {
        return (eventId & 0b00000100) != 0; // Check if bit 2 is set (config event)
    }

    internal bool ContainsAny(IReadOnlyList<Subcommand> subcommands)
    {
        // True as soon as one requested subcommand appears; an empty request list gives false.
        return subcommands.Any(sub => Subcommands.Contains(sub));
    }
}
