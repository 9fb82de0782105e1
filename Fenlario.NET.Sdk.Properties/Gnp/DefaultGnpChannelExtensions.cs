using System.Threading.Tasks;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.Properties.Gnp;

/// <summary>
/// This is a wrapper to reduce boilerplate code and ease access
/// to commands which contain the path instead of passing the address to the packet data
/// </summary>
internal static class DefaultGnpChannelExtensions
{
    /// <summary>
    /// Use instead of Read(...) to use any provided address
    /// </summary>
    public static Task<PacketData> ReadFromConfigurableAddress(
        this IDefaultGnpChannel gnpChannel,
        Address address,
        Subcommand subcommand,
        PacketData payload
    )
    {
        // A null address falls back to the channel's default target.
        if (address == null!)
        {
            // Only this branch passes the timeout; the address branch relies on the overload's own
            // timeout.
            return gnpChannel.Read(subcommand, payload, gnpChannel.DefaultTimeout);
        }

        return gnpChannel.Read(address, subcommand, payload);
    }

    /// <summary>
    /// Use instead of Write(...) to use any provided address
    /// </summary>
    public static Task WriteToConfigurableAddress(
        this IDefaultGnpChannel gnpChannel,
        Address address,
        Subcommand subcommand,
        PacketData payload
    )
    {
        // A null address sends to the default target with the channel's default timeout.
        if (address == null!)
        {
            return gnpChannel.Write(subcommand, payload, gnpChannel.DefaultTimeout);
        }

        return gnpChannel.Write(address, subcommand, payload, gnpChannel.DefaultTimeout);
    }

    /// <summary>
    /// Use instead of SendEvent(...) to use any provided address
    /// </summary>
    public static void SendEventToConfigurableAddress(
        this IDefaultGnpChannel gnpChannel,
        Address address,
        Subcommand subcommand,
        PacketData payload
    )
    {
        // Events have no timeout; a null address picks the overload without an address.
        if (address == null!)
        {
            gnpChannel.SendEvent(subcommand, payload);
        }
        else
        {
            gnpChannel.SendEvent(address, subcommand, payload);
        }
    }
}
