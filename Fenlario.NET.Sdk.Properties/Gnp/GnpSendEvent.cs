/*
 * Encodes the context value named src and sends it as an event to the configured address over the
 * default channel, without retry. It returns the context at once.
 */
using System;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.Properties.Gnp {
    internal class GnpSendEvent : GnpOperation {
        private readonly string src;

        public GnpSendEvent(Subcommand subcommand, Address? address, IByteConverter convert, string src, JsonNode? srcJson)
            : base(subcommand, address, convert, srcJson) {
            this.src = src;
        }

        public override IObservable<Context> Perform(Context ctx, IDevice device) {
            var deviceChannel = device.GetDefaultGnpChannel();
            // The value is read with the plain indexer, so no existence check is made here.
            byte[]? dataToSend = Convert.Serialize(ctx[src]);
            deviceChannel.SendEventToConfigurableAddress(GnpAddress!, Subcommand, ToPacketData(dataToSend));

            // The context is emitted right after the send call, without waiting on any outcome.
            return Observable.Return(ctx);
        }
    }
}
