/*
 * Writes a context value to the device and supplies the retry policy and address conversion used
 * by the GNP operations. GnpWrite encodes the input variable and writes it over a channel that
 * retries when an address is set. PropertyRetryStrategy retries reply timeouts and selected NACKs,
 * waiting longer after each failure. JsonExtensions turns a JSON number into a GNP address.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.Utilities;

namespace Fenlario.NET.Sdk.Properties.Gnp {
    internal class GnpWrite : GnpOperation {
        private readonly string src;

        public GnpWrite(Subcommand subcommand, Address? address, IByteConverter convert, string src, JsonNode? srcJson)
            : base(subcommand, address, convert, srcJson) {
            this.src = src;
        }

        public override IObservable<Context> Perform(Context ctx, IDevice device) {
            var deviceChannel = GetDefaultGnpChannel(device);

            // The default name "return" is read leniently, while any other name must exist in the
            // context.
            var input = src == "return" ? ctx[src] : ctx.GetMandatory(src, SrcJson);

            var data = Convert.Serialize(input);
            var packetData = ToPacketData(data);

            return deviceChannel.WriteToConfigurableAddress(GnpAddress!, Subcommand, packetData).ToObservable()
                .Select(_ => ctx);
        }
    }

    internal class PropertyRetryStrategy : IRetryStrategy {
        /// <summary>
        /// The default allows three retries, with a base delay of 500 ms.
        /// </summary>
        public static readonly IRetryStrategy Default = new PropertyRetryStrategy(3, TimeSpan.FromMilliseconds(500));

        private static readonly NackSubcommand[] NacksToRetry = {
            NackSubcommand.TransmitFailed,
            NackSubcommand.IllegalAddr
        };

        private int maxRetryAttempts;
        private TimeSpan initialTimeout;

        public PropertyRetryStrategy(int maxRetryAttempts, TimeSpan initialTimeout) {
            this.maxRetryAttempts = maxRetryAttempts;
            this.initialTimeout = initialTimeout;
        }

        public Task Retry(Func<Task> task) {
            return Retry<int>(async () => {
                await task();
                return 0;
            });
        }

        /// <summary>
        /// The delay grows with the square of the retry count. After the first failure the wait is
        /// 500 ms, then 2000 ms, then 4500 ms. A fourth failure makes retries 4, which is more than
        /// 3, so the exception is rethrown after four attempts in total. Errors that are not
        /// retryable are rethrown at once.
        /// </summary>
        public async Task<T> Retry<T>(Func<Task<T>> task) {
            var retries = 0;
            while (true) {
                try {
                    return await task();
                } catch (Exception ex) {
                    retries++;
                    if (!ShouldRetryAfter(ex) || retries > maxRetryAttempts) {
                        throw;
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(retries * retries * initialTimeout.TotalMilliseconds));
                }
            }
        }

        /// <summary>
        /// Retryable errors are reply timeouts and NACKs whose code is TransmitFailed or
        /// IllegalAddr.
        /// </summary>
        static bool ShouldRetryAfter(Exception ex) {
            return ex is ReplyTimeoutException ||
                   ex is NackException nackEx && Array.Exists(NacksToRetry, nack => nack == nackEx.Nack);
        }
    }

    internal static class JsonExtensions {
        /// <summary>
        /// The JSON value is converted to an int and resolved through Address.Get.
        /// </summary>
        public static Address? ToGnpAddress(this JsonNode value) => Address.Get((int)value);
    }
}
