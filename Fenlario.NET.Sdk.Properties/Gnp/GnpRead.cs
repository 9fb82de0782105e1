/*
 * Reads a value from the device at the configured address through a channel that retries when
 * needed. It can send request parameters built from the context, decodes the reply with the
 * converter and stores the result in OutputVariable. The returned observable emits the context
 * once the read has finished.
 */
using System;
using System.Reactive;
using System.Reactive.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GnProtocol;
using static System.Reactive.Linq.Observable;

namespace Fenlario.NET.Sdk.Properties.Gnp {
    internal class GnpRead : GnpOperation {
        internal GnpRead(
            Subcommand subcommand,
            Address? address,
            IByteConverter convert,
            string dst,
            JsonNode? srcJson)
            : base(subcommand, address, convert, srcJson) {
            OutputVariable = dst;
        }

        public string OutputVariable { get; }

        public override IObservable<Context> Perform(Context ctx, IDevice device) {
            // The task becomes an observable that emits ctx after the result has been stored, or
            // that errors if the read or decode fails.
            return UpdateContextFromRead(ctx, device).ToObservable().Select(_ => ctx);
        }

        private async Task UpdateContextFromRead(Context ctx, IDevice device) {
            var deviceChannel = GetDefaultGnpChannel(device);
            var result = await deviceChannel.ReadFromConfigurableAddress(GnpAddress!, Subcommand, GetReadParameters(ctx));
            ctx[OutputVariable] = Convert.Deserialize(result.GetBytes());
        }

        public RequestConvert? RequestConvert { get; set; }

        /// <summary>
        /// Without a RequestConvert the request is empty. With one, the input variable must exist
        /// in the context, and a null serialisation also gives an empty request.
        /// </summary>
        private PacketData GetReadParameters(Context ctx) {
            if (RequestConvert == null) {
                return PacketData.Empty;
            }
            
            var jsonNode = ctx.GetMandatory(RequestConvert.InputName, RequestConvert.SrcJson);
            var requestData = RequestConvert.Convert.Serialize(jsonNode);
            return ToPacketData(requestData);
        }
    }
}
