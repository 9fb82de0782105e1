/*
 * Represents one link to a device: either a root connection identified by a transport id, or an
 * indirect child reached through a root parent and an address. Connected state and the disconnect
 * stream come from the injected monitor. Channel lookups and enumeration are forwarded to the
 * owned channel collection, which Dispose releases once. A device is attached after construction
 * through SetDevice, and equality compares connection ids only.
 */
using Fenlario.NET.Sdk.ConnectionDetection;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Collections.Generic;
using System.Reactive;

namespace Fenlario.NET.Sdk.Core
{
    internal sealed class Connection : IConnectionInternal, IEquatable<IDisconnectable>
    {
        private readonly IDisconnectMonitor disconnectMonitor;
        private readonly IChannelCollection channels;
        /// <summary>
        /// Set on the first Dispose call, so the channel collection is disposed at most once.
        /// </summary>
        private bool disposed;

        public Connection(
            IConnectionId id,
            ConnectionType type,
            IDisconnectMonitor disconnectMonitor,
            IConnection parentConnection,
            IChannelCollection channels,
            DeviceType deviceType)
        {
            this.disconnectMonitor = disconnectMonitor;
            this.channels = channels;
            Type = type;
            Id = id;
            ParentConnection = parentConnection;
            DeviceType = deviceType;
        }

        public void Dispose()
        {
            if (disposed) return;
            // Channels are disposed only when the collection implements IDisposable; otherwise
            // Dispose just marks the connection.
            this.disposed = true;
            (channels as IDisposable)?.Dispose();
        }

        public ConnectionType Type { get; }
        public IConnectionId Id { get; }
        public IConnection ParentConnection { get; }
        public DeviceType DeviceType { get; }
        public IObservable<Unit> OnDisconnect => disconnectMonitor.Disconnect;
        public IDevice Device { get; private set; }
        public bool IsConnected => !disconnectMonitor.IsDisconnected;

        /// <summary>
        /// Linking is one-shot. Setting the same device again is a no-op. Any different value once
        /// a device is set, including null, throws UnexpectedException.
        /// </summary>
        public void SetDevice(IDevice device)
        {
            if (this.Device != null && this.Device != device)
                throw new UnexpectedException($"Connection (ID {Id}) already has had its device (ID {this.Device.Id}) linked.");

            this.Device = device;
        }

        public bool Equals(IDisconnectable obj) => IsEqual(obj);
        /// <summary>
        /// Anything that is not an IConnection, including null, is unequal. Two connections with
        /// equal ids are equal regardless of type, parent or device.
        /// </summary>
        public bool IsEqual(IDisconnectable obj) => (obj as IConnection) is {} connection && Id.Equals(connection.Id);

        public override string ToString()
        {
            // Doubled braces emit literal braces; the parent's description is appended only for
            // child connections.
            var description =  $"{{ (Id: {Id}), (Device.Id: {Device.Id}), (Type: {Type})";
            if (ParentConnection != null) description += $", (ParentConnection: {ParentConnection})";
            description +=  " }";
            return description;
        }

        public bool HasChannel<T>() where T : ICommunicationChannel => channels.HasChannel<T>();
        public T GetChannel<T>() where T : ICommunicationChannel => channels.GetChannel<T>();
        public bool TryGetChannel<T>(out T channel) where T : ICommunicationChannel => channels.TryGetChannel<T>(out channel);
        public IEnumerator<ICommunicationChannel> GetEnumerator() => channels.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The parent's id is cast to RootConnectionId, so the parent must be a root connection; a
        /// child of a child fails the cast. Children are always Indirect.
        /// </summary>
        public static IConnectionInternal CreateChild(
            IConnectionInternal parent,
            Address address,
            IDisconnectMonitor disconnectMonitor,
            ChannelCollection channels,
            DeviceType deviceType) =>
                new Connection(
                    new ChildConnectionId((RootConnectionId)parent.Id, address),
                    ConnectionType.Indirect,
                    disconnectMonitor,
                    parent,
                    channels,
                    deviceType);

        /// <summary>
        /// Root connections carry no parent and take their id from the transport id alone.
        /// </summary>
        public static IConnectionInternal CreateRoot(
            string transportId,
            ConnectionType type,
            IDisconnectMonitor disconnectMonitor,
            ChannelCollection channels,
            DeviceType deviceType) =>
                new Connection(
                    new RootConnectionId(transportId),
                    type,
                    disconnectMonitor,
                    null, // no parent
                    channels,
                    deviceType);
    }
}
