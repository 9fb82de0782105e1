/*
 * Turns connection events into devices. Each event gets a device id, is kept only if it is a root
 * connection or comes through a dongle, and is grouped so one group carries all events for one
 * device. The first event of a group whose id is not yet in the collection creates the device, and
 * the group feeds that device's connection stream. Devices found before the detector's initial
 * scan completes are split from later ones and joined back in order. InitialScanComplete fires
 * once that first part ends.
 */
using Fenlario.NET.Sdk.ConnectionDetection;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;

using static System.Reactive.Linq.Observable;

namespace Fenlario.NET.Sdk.Core
{
    internal sealed class DeviceDetector : IDeviceDetector
    {
        private readonly DeviceCollection deviceCollection;
        private readonly ILogger logger;

        public DeviceDetector(IConnectionDetector connectionDetector, ILogger logger)
        {
            this.logger = logger;

            // Events with the same device id land in the same group, even when they arrive over
            // different transports.
            var deviceConnections =
                connectionDetector.ConnectionEvents
                    .Select(connectionEvent => (connectionEvent, deviceId: CreateDeviceId(connectionEvent)))
                    .Where(a => a.connectionEvent.IsRootConnection || a.connectionEvent.IsConnectedThroughDongle)
                    .GroupBy(a => a.deviceId, a => a.connectionEvent);

            var (initialDevicesAsync, upcomingDevices) =
                deviceConnections
                    .SelectMany(connectionGroup => connectionGroup
                        .Where(evt => !deviceCollection.Contains(connectionGroup.Key))
                        .Select(evt => CreateDevice(connectionGroup.Key, evt, connectionGroup))
                        .Do(LogNewDevice))
                    .SplitAt(connectionDetector.InitialScanComplete);

            // Share lets the device collection and InitialScanComplete use one subscription to the
            // initial part.
            initialDevicesAsync = initialDevicesAsync.Share();

            // Concat subscribes to later devices only after the initial part completes, so initial
            // devices always come first.
            var allDevices = Concat(initialDevicesAsync, upcomingDevices);

            deviceCollection = new DeviceCollection(allDevices, this.logger);

            // LastOrDefaultAsync waits for completion and emits even when no device was found, so
            // the signal does not need a device to exist.
            InitialScanComplete = initialDevicesAsync
                .LastOrDefaultAsync()
                .Noop()
                .StartReplay<Unit>();
        }

        public IObservable<Unit> InitialScanComplete { get; }
        public IObservable<IDevice> ItemAdded => deviceCollection.DeviceObservables.ItemAdded;
        public IObservable<IDevice> ItemRemoved => deviceCollection.DeviceObservables.ItemRemoved;
        public IObservable<List<IDevice>> ItemList => deviceCollection.DeviceObservables.ItemList;

        public List<IDevice> GetValue() => deviceCollection.DeviceObservables.GetValue();

        /// <summary>
        /// GNP-capable events get an id from vendor id and serial numbers; all other events get an
        /// id from their transport id.
        /// </summary>
        private static IDeviceId CreateDeviceId(IConnectionEvent connectionEvent) =>
            connectionEvent.SupportsGnp()
                ? new DeviceId(connectionEvent.Vid, connectionEvent.SerialNumbers.ToArray())
                : new TransportDeviceId(connectionEvent.TransportId);

        /// <summary>
        /// The fallback arm throws for any other id type; CreateDeviceId produces only the two
        /// handled ones.
        /// </summary>
        private IDevice CreateDevice(
            IDeviceId newDeviceId,
            IConnectionEvent initialEvent,
            IObservable<IConnectionEvent> deviceConnectionEvents) =>
                newDeviceId switch
                {
                    TransportDeviceId deviceId => CreateBasicUsbDevice(deviceId, initialEvent),
                    DeviceId deviceId => CreateGnpDevice(deviceId, initialEvent, deviceConnectionEvents),
                    _ => throw new UnexpectedException("Unknown Device ID type")
                };

        private void LogNewDevice(IDevice device)
        {
            logger.Write($"New device detected: '{device.Name}' with ID {device.Id}");
        }

        /// <summary>
        /// A basic device is built only from the connection, ids and name of its first event.
        /// </summary>
        private static BasicUsbDevice CreateBasicUsbDevice(TransportDeviceId deviceId, IConnectionEvent initialEvent) =>
            new BasicUsbDevice(
                deviceId,
                initialEvent.Connection,
                initialEvent.Vid,
                initialEvent.Pid,
                initialEvent.Name);

        private Device CreateGnpDevice(
            DeviceId deviceId,
            IConnectionEvent initialEvent,
            IObservable<IConnectionEvent> deviceConnectionEvents)
        {
            // The creating event is prepended, so the device also receives the connection that
            // caused it to be built.
            var connectionEvents = deviceConnectionEvents
                .StartWith(initialEvent)
                .Select(evt => evt.Connection);

            return new Device(
                deviceId,
                initialEvent.Vid,
                initialEvent.Pid,
                initialEvent.SerialNumbers[0],
                initialEvent.Name,
                initialEvent.DeviceType,
                connectionEvents,
                logger);
        }

        /// <summary>
        /// Releases the device collection and, through it, its subscription to the device stream.
        /// </summary>
        public void Dispose()
        {
            deviceCollection.Dispose();
        }
    }
}
