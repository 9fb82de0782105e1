/*
 * Forms the shared base for the GNP read, write, event and send-event operations. It holds the
 * subcommand, the optional target address, the byte converter and the source JSON used in error
 * reports. Subclasses implement Perform using the helpers here: one writes a value into the
 * context, one picks a channel that retries when an address is set, and one wraps bytes as packet
 * data.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.GnProtocol.DataTypes;

namespace Fenlario.NET.Sdk.Properties.Gnp {
    internal abstract class GnpOperation : IOperation {
        public abstract IObservable<Context> Perform(Context ctx, IDevice device);

        public Subcommand Subcommand { get; }
        protected Address? GnpAddress { get; }

        protected IByteConverter Convert { get; }

        protected JsonNode? SrcJson { get; }

        public byte Command => (byte)Subcommand.Command.Id;
        public byte SubCommand => (byte)Subcommand.Id;

        /// <summary>
        /// Retries apply only to operations with an explicit address.
        /// </summary>
        public bool ShouldRetryOnNack => GnpAddress != null;

        protected GnpOperation(Subcommand subcommand, Address? address, IByteConverter convert, JsonNode? srcJson) {
            Subcommand = subcommand;
            Convert = convert;
            SrcJson = srcJson;

            // Normalises the address through Address.Get.
            GnpAddress = address != null ? Address.Get((byte)address) : null;
        }

        /// <summary>
        /// The returned function stores the value in ctx and hands back that same context.
        /// </summary>
        protected static Func<JsonNode, Context> UpdateContext(Context ctx, string varName) {
            return value => {
                ctx[varName] = value;
                return ctx;
            };
        }

        /// <summary>
        /// A single GNP operation flattens to itself.
        /// </summary>
        public virtual IEnumerable<IOperation> Flatten() {
            return new[] { this };
        }

        protected IDefaultGnpChannel GetDefaultGnpChannel(IDevice device) {
            var defaultChannel = device.GetDefaultGnpChannel();
            if (!ShouldRetryOnNack) {
                return defaultChannel;
            }

            // The default channel is wrapped with PropertyRetryStrategy.Default, and its original
            // address is kept.
            var withRetry = defaultChannel.WithRetry(PropertyRetryStrategy.Default);
            return new DefaultGnpChannel(withRetry, defaultChannel.Address);
        }

        /// <summary>
        /// Null data maps to PacketData.Empty, and any other array is sent as raw bytes.
        /// </summary>
        protected static PacketData ToPacketData(byte[]? data) {
            return data == null
                ? PacketData.Empty
                : new Raw(data);
        }
    }
}
