/*
 * Models a physical device that gathers its reported connections into a thread-safe dictionary
 * keyed by connection id. The constructor builds one published pipeline from the source. New ids
 * are added and linked back to this device. Each connection is removed on its first disconnect
 * signal, and the current list is emitted again on every change. When a removal empties the set,
 * OnDisconnect fires and ends the source; Dispose ends it directly.
 */
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reactive;
using System.Linq;
using System.Reactive.Subjects;

using static System.Reactive.Linq.Observable;
using System.Reactive.Linq;

namespace Fenlario.NET.Sdk.Core
{
    internal sealed class Device : IDevice, IEquatable<IDisconnectable>
    {
        /// <summary>
        /// Drives TakeUntil in the source pipeline, so no new connections are accepted after it
        /// signals.
        /// </summary>
        private readonly Subject<Unit> disconnectSubject = new Subject<Unit>();
        private readonly ConcurrentDictionary<IConnectionId, IConnection> connections = new ConcurrentDictionary<IConnectionId, IConnection>();
        /// <summary>
        /// Handle returned by Connect on the published source; disposing it unsubscribes the
        /// pipeline from the source.
        /// </summary>
        private readonly IDisposable sourceConnection;
        private bool disposed;

        public Device(
            DeviceId id,
            int vendorId,
            int productId,
            string serialNumber,
            string name,
            DeviceType type,
            IObservable<IConnectionInternal> source,
            ILogger logger)
        {
            Id = id;
            Name = name;
            VendorId = vendorId;
            ProductId = productId;
            SerialNumber = serialNumber;
            Type = type;

            // TryAdd inside the filter drops a connection whose id is already present, so a
            // duplicate is neither linked nor announced again.
            var sourceSubject = source
                .TakeUntil(disconnectSubject)
                .Where(newConnection =>
                    connections.TryAdd(newConnection.Id, newConnection))
                .Do(connection =>
                {
                    try
                    {
                        // A failed link, for example a connection already tied to another device,
                        // is only logged. The connection stays in the set and is still emitted.
                        connection.SetDevice(this);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Failed to set device on connection.");
                    }
                })
                .Publish();

            ConnectionAdded = sourceSubject;

            // Each added connection contributes only its first disconnect. Only the TryRemove that
            // actually removes the id emits, so a connection is reported removed at most once.
            ConnectionRemoved = ConnectionAdded
                .SelectMany(c => c.OnDisconnect.Take(1).Select(_ => c))
                .Select(c => connections.TryRemove(c.Id, out var removed) ? removed : null)
                .WhereNotNull()
                .ShareHot();

            // Emits a fresh snapshot after every add or remove, and replays the latest snapshot to
            // new subscribers.
            ConnectionList = ConnectionAdded
                .Merge(ConnectionRemoved)
                .Select(_ => CurrentConnections)
                .ShareReplayHot();

            // Fires once, when a removal leaves the set empty. It then ends the source through
            // disconnectSubject, unless Dispose has already ended it and disposed that subject.
            OnDisconnect = ConnectionRemoved.Where(_ => connections.IsEmpty).Take(1).Noop().Do(_ =>
            {
                if (!disposed)
                    disconnectSubject.OnNext(Unit.Default);
            }).ShareReplayHot();

            // Publish does not subscribe to the source until Connect, so connections start flowing
            // only after every derived stream above is built.
            sourceConnection = sourceSubject.Connect();
        }

        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            // Completing disconnectSubject does not end TakeUntil, so the source is released here.
            sourceConnection.Dispose();
            disconnectSubject.OnCompleted();
            disconnectSubject.Dispose();
        }

        public IDeviceId Id { get; }
        public string Name { get; }
        public int VendorId { get; }
        public int ProductId { get; }
        public string SerialNumber { get; }
        public DeviceType Type { get; }
        public IObservable<IConnection> ConnectionAdded { get; }
        public IObservable<IConnection> ConnectionRemoved { get; }
        public IObservable<List<IConnection>> ConnectionList { get; }
        /// <summary>
        /// Builds a new list on each read, so a returned list does not change when the dictionary
        /// later changes.
        /// </summary>
        public List<IConnection> CurrentConnections => connections.Values.ToList();
        public IObservable<Unit> OnDisconnect { get; }
        /// <summary>
        /// True when any tracked connection reports connected; false when no connections are
        /// tracked.
        /// </summary>
        public bool IsConnected => CurrentConnections.Any(connection => connection.IsConnected);
        public bool Equals(IDisconnectable obj) => IsEqual(obj);
        public bool IsEqual(IDisconnectable obj) => obj is IDevice device && Id.Equals(device.Id);

        public override string ToString() =>
            $"{{ (Id: {Id}), (Name: {Name}), (Type: {Type}), " +
            $"(ProductId: 0x{ProductId.ToString("X4", CultureInfo.InvariantCulture)}), (SerialNumber: {SerialNumber}), (VendorId: 0x{VendorId.ToString("X4", CultureInfo.InvariantCulture)}) }}";
    }
}
