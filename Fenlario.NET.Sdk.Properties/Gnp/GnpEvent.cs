/*
 * Listens for incoming GNP packets on the device's default channel. It keeps the packets that
 * match the subcommand and, when an address is set, the source address. Each kept payload is
 * decoded and stored in the context under dst. Payloads that any known-bad converter recognises
 * are dropped silently. Decode failures are logged at trace level and also dropped. With firstOnly
 * set, the stream ends after the first decoded value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.Logging;
using static System.Environment;
using static Fenlario.NET.Sdk.Core.Types.LogLevel;
using static Fenlario.NET.Sdk.Core.Types.StackLayer;

namespace Fenlario.NET.Sdk.Properties.Gnp {

    internal class GnpEvent : GnpOperation {
        private readonly IApiLogger logger;
        private readonly bool firstOnly;
        private readonly string? dst;

        private readonly IReadOnlyCollection<IByteConverter> knownBadPayloadConverts;

        public GnpEvent(IApiLogger logger, Subcommand subcommand, Address? address, bool firstOnly, IByteConverter convert, string? dst, IReadOnlyCollection<IByteConverter> knownBadPayloadConverts, JsonNode? srcJson)
            : base(subcommand, address, convert, srcJson) {
            this.logger = logger;
            this.firstOnly = firstOnly;
            this.dst = dst;
            this.knownBadPayloadConverts = knownBadPayloadConverts;
        }

        /// <summary>
        /// When no address is configured, packets from any source match.
        /// </summary>
        private bool Matches(Packet packet) {
            return packet.Subcommand == Subcommand &&
                   (GnpAddress == null || packet.Source == GnpAddress);
        }

        public override IObservable<Context> Perform(Context ctx, IDevice device) {
            var channel = device.GetDefaultGnpChannel();
            // Every emission writes into and returns the same ctx instance, so later events
            // overwrite the variable.
            var events = channel
                .Events
                .Where(Matches)
                .Select(packet => TryDeserialize(packet.Data.GetBytes()))
                .WhereNotNull()
                .Select(UpdateContext(ctx, dst!));

            if (firstOnly) {
                // FirstAsync completes after the first value that survives filtering and decoding.
                events = events.FirstAsync();
            }

            return events;
        }

        private JsonNode? TryDeserialize(byte[] payload) {
            if (IsKnownBadPayload(payload)) {
                return null;
            }

            try {
                return Convert.Deserialize(payload);
            } catch (Exception e) {
                logger.Write($"Failed to deserialize event payload for ${Subcommand}:{NewLine}{e}", Trace, StackLayer.Sdk);
                return null;
            }
        }

        private bool IsKnownBadPayload(byte[] payload) {
            // A payload counts as known-bad when any listed converter decodes it to a non-null
            // value. An empty list never filters anything.
            return knownBadPayloadConverts.Any(convert => convert.TryDeserialize(payload) != null);
        }
    }
}
