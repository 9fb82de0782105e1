/*
 * Binds a GNP communication channel to one fixed address, so callers can read, write and send
 * events without naming the destination each time. The overloads without an address use the stored
 * Address. The overloads that take an address forward the given destination unchanged and ignore
 * the stored one. The extension methods also fill in empty packet data and the channel's default
 * timeout, so Read(subcommand) becomes Read(subcommand, PacketData.Empty, DefaultTimeout) on the
 * bound address.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.GNP
{
    public class DefaultGnpChannel : IDefaultGnpChannel
    {
        private readonly IGnpCommunicationChannel gnpChannel;

        public DefaultGnpChannel(IGnpCommunicationChannel gnpChannel, Address address)
        {
            this.gnpChannel = gnpChannel;
            Address = address;
        }

        /// <summary>
        /// Timeout and incoming events come from the wrapped channel; only the address and the
        /// description belong to this class.
        /// </summary>
        public TimeSpan DefaultTimeout => gnpChannel.DefaultTimeout;

        public Address Address { get; }

        public IObservable<Packet> Events => gnpChannel.Events;

        /// <summary>
        /// The description names only the bound address, not the wrapped channel's description.
        /// </summary>
        public string Description => $"GNP on {Address}";

        public Task<PacketData> Read(Subcommand subcommand, PacketData packetData, TimeSpan timeout)
        {
            return gnpChannel.Read(Address, subcommand, packetData, timeout);
        }

        public Task<PacketData> Read(Address destination, Subcommand subcommand, PacketData packetData, TimeSpan timeout)
        {
            return gnpChannel.Read(destination, subcommand, packetData, timeout);
        }

        public void SendEvent(Subcommand subcommand, PacketData packetData)
        {
            gnpChannel.SendEvent(Address, subcommand, packetData);
        }


        public void SendEvent(Address destination, Subcommand subcommand, PacketData packetData)
        {
            gnpChannel.SendEvent(destination, subcommand, packetData);
        }

        public Task Write(Subcommand subcommand, PacketData packetData, TimeSpan timeout)
        {
            return gnpChannel.Write(Address, subcommand, packetData, timeout);
        }

        public Task Write(Address destination, Subcommand subcommand, PacketData packetData, TimeSpan timeout)
        {
            return gnpChannel.Write(destination, subcommand, packetData, timeout);
        }
    }

    /// <summary>
    ///     With the extension we can specify a channel which by default writes/reads to/from "the implicit address".
    /// </summary>
    public static class DefaultGnpChannelExtensions
    {
        /// <summary>
        /// This overload sends an empty request payload; use the packetData overload when the
        /// subcommand needs arguments.
        /// </summary>
        public static Task<PacketData> Read(this IDefaultGnpChannel channel, Subcommand subcommand)
        {
            return channel.Read(subcommand, PacketData.Empty, channel.DefaultTimeout);
        }

        public static Task<PacketData> Read(this IDefaultGnpChannel channel, Subcommand subcommand, PacketData packetData)
        {
            return channel.Read(subcommand, packetData, channel.DefaultTimeout);
        }

        public static Task Write(this IDefaultGnpChannel channel, Subcommand subcommand)
        {
            return channel.Write(subcommand, PacketData.Empty, channel.DefaultTimeout);
        }

        public static Task Write(this IDefaultGnpChannel channel, Subcommand subcommand, PacketData packetData)
        {
            return channel.Write(subcommand, packetData, channel.DefaultTimeout);
        }
    }
}
