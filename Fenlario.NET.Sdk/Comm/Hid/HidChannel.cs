/*
 * Carries one device connection's HID traffic. Output and feature writes go to the transport as
 * actions, and a feature read is matched to its reply by a random token. Input events for this
 * connection become Report objects and are filtered before they are published. The filter looks up
 * each usage in the HID descriptor and keeps the last absolute value per usage, and every
 * subscriber of InputReports shares that cache. The input stream ends when onDisconnect fires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.DeviceConnector.Protocol;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using Fenlario.NET.Sdk.Utilities;

namespace Fenlario.NET.Sdk.Comm.Hid
{
    internal class HidChannel : IHidIOChannel
    {
        readonly IConnectionId connectionId;
        readonly HidDescriptor descriptor;
        readonly ITransport transport;
        readonly ILogger logger;
        /// <summary>
        /// Holds the last forwarded data per usage for absolute values. Keys compare by page id and
        /// usage id, so an unnamed Usage from Usage.Get matches a named one with the same numbers.
        /// It is never cleared, so it outlives any one subscription to InputReports.
        /// </summary>
        readonly Dictionary<Usage, byte[]> cachedSignals = new Dictionary<Usage, byte[]>();

        public HidChannel(IConnectionId connectionId,
                          IObservable<Unit> onDisconnect,
                          HidDescriptor descriptor,
                          ITransport transport,
                          ILogger logger)
        {
            this.connectionId = connectionId;
            this.descriptor = descriptor;
            this.transport = transport;
            this.logger = logger;
            // Share gives all subscribers one upstream subscription, so ForwardInputReport, which
            // updates cachedSignals, runs once per event. With separate pipelines the first
            // subscriber would cache a value and the second would see it as unchanged and drop it.
            InputReports = transport.DeviceConnectorEvents
                                    .OfType<EventHidInput>()
                                    .Where(x => x.Id == connectionId.TransportId)
                                    .Select(Report.Deserialize)
                                    .Where(ForwardInputReport)
                                    .TakeUntil(onDisconnect)
                                    .Share();
        }

        /// <summary>
        /// A usage missing from the descriptor's input items is logged and dropped. Otherwise the
        /// checks run in order and the first true wins: a relative value passes when its first byte
        /// is non-zero, anything on the GN protocol page passes, and an absolute value passes only
        /// when changed. An absolute usage on the GN page therefore always passes and is never
        /// cached, and other value types off that page are dropped.
        /// </summary>
        bool ForwardInputReport(Report hidReport)
        {
            // Has the descriptor info for this usage?
            var itemInfo = FindDescriptor(hidReport.Usage,
                                          ReportType.Input);
            if(itemInfo == null)
            {
                logger?.Write($"Unable to find HidValueType in descriptor for Usage: {hidReport.Usage.UsagePage.Id.ToString("X4", CultureInfo.InvariantCulture)} and Usage: {hidReport.Usage.Id.ToString("X4", CultureInfo.InvariantCulture)}", LogLevel.Error, StackLayer.NetLib);
                return false; // no
            }

            return FilterRelativeSignals(hidReport,
                                         itemInfo)
                || FilterInGnpPackets(hidReport)
                || FilterAbsoluteSignals(hidReport,
                                         itemInfo);
        }
        
        public string Description => "HID";

        public IObservable<Report> InputReports { get; }

        public IHidDescriptor Descriptor => descriptor;

        public HidUsage FindDescriptor(Usage usage,
                                       ReportType reportType)
            => Descriptor.Find(usage,
                               reportType);

        public bool ContainsUsage(Usage usage,
                                  ReportType reportType)
            => Descriptor.Contains(usage,
                                   reportType);

        public void Output(Usage usage,
                           byte[] data)
        {
            transport.WriteAction(new ActionHidOutput {Id = connectionId.TransportId,
                                                       UsagePage = usage.UsagePage.Id,
                                                       Usage = usage.Id,
                                                       Value = data});
        }

        /// <summary>
        /// Only the reply whose token equals the one sent completes this call, so concurrent
        /// requests on the same transport don't take each other's replies.
        /// </summary>
        public async Task<byte> GetFeatureReport(Usage usage)
        {
            var token = Guid.NewGuid().ToString();
            var action = new ActionRequestHidFeature {Id = connectionId.TransportId,
                                                      Token = token,
                                                      UsagePage = usage.UsagePage.Id,
                                                      Usage = usage.Id};

            // The reply listener is built before the request is written, and the using block
            // disposes it once the first value arrives or the await throws. The reply value is
            // cast to a byte.
            ScopedObservable<byte> response = transport.DeviceConnectorEvents.OfType<EventResponseHidFeature>()
                                                       .Where(e => e.Token == token)
                                                       .Select(e => (byte)e.Value)
                                                       .ListenForFirst();

            using(response)
            {
                transport.WriteAction(action);

                return await response.FirstAsync();
            }
        }

        public void SetFeatureReport(Usage usage,
                                     byte data)
        {
            transport.WriteAction(new ActionSetHidFeature {Id = connectionId.TransportId,
                                                           UsagePage = usage.UsagePage.Id,
                                                           Usage = usage.Id,
                                                           Value = data});
        }

        static bool FilterRelativeSignals(Report report,
                                          HidUsage itemInfo)
        {
            if(itemInfo.HidValueType != HidValueType.Relative)
            {
                return false;
            }

            // Only the first byte is checked: data [0x00, 0x05] is dropped and [0x01] is
            // forwarded.
            return report.Data[0] != 0;
        }

        bool FilterAbsoluteSignals(Report report,
                                   HidUsage itemInfo)
        {
            if(itemInfo.HidValueType != HidValueType.Absolute)
            {
                return false;
            }

            // A usage seen for the first time counts as new, so its first report always passes.
            // Example: [1] passes, a second [1] is dropped, then [0] passes and replaces the
            // cached value.
            var isNew = true;

            if(cachedSignals.TryGetValue(report.Usage,
                                         out var data))
            {
                // Compares contents, not array references, so a fresh array with the same bytes
                // counts as unchanged.
                isNew = !data.SequenceEqual(report.Data);
            }

            if(isNew)
            {
                cachedSignals[report.Usage] = report.Data;
            }

            return isNew;
        }

        static bool FilterInGnpPackets(Report report)
        {
            return report.Usage.UsagePage == UsagePage.GnProtocol;
        }
    }
}
