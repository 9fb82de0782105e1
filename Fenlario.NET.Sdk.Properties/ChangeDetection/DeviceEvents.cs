/*
 * Holds a device's event-configuration bytes exactly as read, and Serialize returns the same
 * array. ConfigChangeEvent tests bit 4 of byte index 3, so fewer than four bytes throw
 * IndexOutOfRangeException.
 */
#nullable enable

namespace Fenlario.NET.Sdk.Properties.ChangeDetection;

internal class DeviceEvents
{
    private readonly byte[] configBytes;

    private DeviceEvents(byte[] configBytes)
    {
        this.configBytes = configBytes;
    }

    public static DeviceEvents Parse(byte[] args)
    {
        return new DeviceEvents(args);
    }

    internal byte[] Serialize() => configBytes;

    public bool ConfigChangeEvent => IsBitSet(3, 4);

    private bool IsBitSet(byte configByteNr, byte pos)
    {
        return (configBytes[configByteNr] & (1 << pos)) != 0;
    }
}
