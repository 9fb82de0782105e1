using System.Collections.Generic;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.GNP;

/// <summary>
/// Compares addresses by priority, where <see cref="Address.Base"/> has the highest priority, followed by
/// <see cref="Address.HeadsetViaUsb"/>, <see cref="Address.Headset1"/> and <see cref="Address.Cradle"/>.
/// Unspecified/unknown addresses are of the lowest priority.
/// </summary>
internal class AddressPriorityComparer : IComparer<Address>
{
    public static readonly AddressPriorityComparer Instance = new();
    /// <summary>
    /// Unknown addresses get rank 1000, which is above every listed index (0 to 3), so they rank
    /// lowest.
    /// </summary>
    private const int UnspecifiedRank = 1000;

    private static readonly Address[] AddressesPriority = [
        Address.Base,
        Address.HeadsetViaUsb,
        Address.Headset1,
        Address.Cradle
    ];

    public int Compare(Address x, Address y)
    {
        // The order is reversed on purpose: a higher-priority address compares as greater, so
        // Compare(Base, Cradle) gives GetRank 3 compared with 0, which is 1.
        return GetRank(y).CompareTo(GetRank(x));
    }

    private static int GetRank(Address address)
    {
        var index = System.Array.IndexOf(AddressesPriority, address);
        if (index != -1)
        {
            return index; // Lower  index = higher priority
        }

        return UnspecifiedRank; // default rank for unknown addresses
    }
}
