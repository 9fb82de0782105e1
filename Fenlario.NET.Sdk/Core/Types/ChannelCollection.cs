/*
 * Holds a connection's communication channels keyed by their concrete runtime type and finds them
 * by any interface or base type they implement. Dispose is passed on, at most once, to the
 * channels that are disposable. An extension pulls one channel type out of many collections.
 */
using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Fenlario.NET.Sdk.Core.Types
{
    internal sealed class ChannelCollection: IChannelCollection, IDisposable
    {
        private readonly Dictionary<Type, ICommunicationChannel> channels;
        private bool disposed = false;

        public ChannelCollection(params ICommunicationChannel[] channels): this((IEnumerable<ICommunicationChannel>)channels)  {}
        public ChannelCollection(IEnumerable<ICommunicationChannel> channels)
        {
            // ToDictionary throws ArgumentException if two channels share a concrete type, so each
            // concrete type can appear only once.
            this.channels = channels.ToDictionary(c => c.GetType(), c => c);
        }

        public void Dispose()
        {
            // A repeated Dispose returns here, so channels are disposed at most once.
            if (this.disposed)
                return;

            disposed = true;
            foreach (var channel in this.channels.Values.OfType<IDisposable>())
            {
                channel.Dispose();
            }
        }

        public IEnumerator<ICommunicationChannel> GetEnumerator() => this.channels.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        public bool HasChannel<T>() where T : ICommunicationChannel => this.TryGetChannel<T>(out _);
        public T GetChannel<T>() where T : ICommunicationChannel => this.TryGetChannel<T>(out var result) ? result : throw new UnsupportedCommunicationChannelException(typeof(T));
        public bool TryGetChannel<T>(out T channel) where T : ICommunicationChannel
        {
            var requestedChannelType = typeof(T);
            // Matches by assignability, so asking for an interface finds the concrete channel
            // implementing it; with several matches, whichever the dictionary enumerates first is
            // returned.
            var result = this.channels
                .Where(a=>requestedChannelType.IsAssignableFrom(a.Key))
                .Select(c=>c.Value)
                .FirstOrDefault();

            if (result != null)
            {
                channel = (T)result;
                return true;
            }
            
            channel = default!;
            return false;
        }
    }

    public static class ChannelCollectionExtensions
    {
        /// <summary>
        /// Each collection maps to its T channel, or to null when it has none; the class constraint
        /// makes default null.
        /// </summary>
        public static IEnumerable<T> SelectChannel<T>(this IEnumerable<IChannelCollection> channelCollections) where T:class,ICommunicationChannel =>
            channelCollections.SelectNotNull(channelCollection =>
                channelCollection.TryGetChannel<T>(out var result) ? result : default);
    }
}
