/*
 * Picks the connection a device should use for call control. The device's current connections are
 * ordered Indirect, then USB, then Bluetooth. The first one whose HID channel exposes any of the
 * call-control output reports is returned, or null if none qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.Comm.Hid;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Modules.CallControl
{
    internal class CallControlConnectionSearcher : ICallControlConnectionSearcher
    {
        private static readonly ConnectionType[] ConnectionPriority =
        {
            ConnectionType.Indirect,
            ConnectionType.Usb,
            ConnectionType.Bluetooth
        };

        private static readonly (Usage, ReportType)[] CallControlDescriptors =
        {
            (Usage.GnLed.OffHook, ReportType.Output),
            (Usage.GnLed.Ring, ReportType.Output),
            (Usage.GnTelephony.Ringer, ReportType.Output),
            (Usage.GnLed.MicMute, ReportType.Output),
            (Usage.GnLed.Mute, ReportType.Output),
            (Usage.GnLed.Hold, ReportType.Output)
        };

        /// <summary>
        /// Sorts device.CurrentConnections in place, so the device's own list is left in priority
        /// order after each search.
        /// </summary>
        public IConnection? FindBestCallControlConnection(IDevice device)
        {
            return SortConnectionsByPriority(device.CurrentConnections)
                .Find(connection => IsCallControlConnection(connection, device.Type));
        }

        public bool IsCallControlConnection(IConnection connection, DeviceType deviceType)
        {
            // The device type check does not depend on the connection, so a Dongle or Other device
            // gets no connection from FindBestCallControlConnection.
            return SupportsCallControlOverHid(connection) && 
                   deviceType != DeviceType.Dongle && 
                   deviceType != DeviceType.Other;
        }

        private static bool SupportsCallControlOverHid(IConnection connection)
        {
            // One matching usage out of the six is enough; a connection without a HID channel
            // fails before any usage is checked.
            return connection.TryGetChannel<IHidIOChannel>(out var hidChannel) &&
                   CallControlDescriptors.Any(usage => hidChannel.ContainsUsage(usage.Item1, usage.Item2));
        }

        private static List<IConnection> SortConnectionsByPriority(List<IConnection> connections)
        {
            connections.Sort((c1, c2) =>
            {
                var idx1 = Array.IndexOf(ConnectionPriority, c1.Type);
                var idx2 = Array.IndexOf(ConnectionPriority, c2.Type);
                // Lower index sorts first; for example Indirect (0) against Bluetooth (2) gives
                // -2, putting Indirect ahead.
                return idx1 - idx2;
            });

            return connections;
        }
    }
}
