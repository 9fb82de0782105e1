/*
 * Takes and releases the call lock of a single connection, identified by transport ID, by writing
 * an action to the transport and waiting for the matching event from the device connector. It also
 * exposes a stream of release notices for every connection.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.Utilities;

namespace Fenlario.NET.Sdk.Modules.CallControl.CallLock;

internal class ConnectionCallLock : IConnectionCallLock
{
    private readonly ITransport transport;

    public ConnectionCallLock(ITransport transport)
    {
        this.transport = transport;
    }

    /// <inheritdoc />
    public IObservable<string> CallLockReleased =>
        transport
            .DeviceConnectorEvents
            .OfType<EventCallLockReleased>()
            .Select(x => x.TransportId);
    
    public async Task<EventResponseCallLock> TryTakeCallLock(string transportId)
    {
        var actionRequestCallLock = new ActionRequestCallLock(transportId);
        // The listener, filtered to this transport ID, is created before the request is written so
        // the response to it can be caught; using disposes it on exit.
        using var callLockResponseObs = transport
            .DeviceConnectorEvents
            .OfType<EventResponseCallLock>()
            .ListenForFirst(x => x.TransportId == transportId);
        
        transport.WriteAction(actionRequestCallLock);
        // No timeout here, unlike the release below, so this waits for as long as no matching
        // response arrives.
        return await callLockResponseObs.FirstAsync();
    }

    public async Task ReleaseCallLock(string transportId)
    {
        var actionReleaseCallLock = new ActionReleaseCallLock(transportId);
        using var callLockReleasedObs = transport
            .DeviceConnectorEvents
            .OfType<EventCallLockReleased>()
            .ListenForFirst(x => x.TransportId == transportId);

        transport.WriteAction(actionReleaseCallLock);

        // Fails with a TimeoutException if no matching release event arrives within 3 seconds.
        await callLockReleasedObs.Timeout(TimeSpan.FromSeconds(3));
    }
}
