/*
 * Holds a call lock across all of a device's USB and indirect connections by taking one
 * per-connection lock on each through the connection-level lock service. A take succeeds only if
 * every such connection grants its lock; otherwise the locks already taken are released. While the
 * lock is held, subscriptions lock newly added connections, release removed ones and drop entries
 * the connection layer reports released, and all of them are cut off by lockReleaseEvent.
 * currentLocks tracks the locked transport IDs, and lockHeldSubj publishes whether the device lock
 * is held.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Utilities;

namespace Fenlario.NET.Sdk.Modules.CallControl.CallLock;

internal class DeviceCallLock : IDeviceCallLock
{
    private readonly IConnectionCallLock connectionCallLock;
    private readonly IDevice device;
    private readonly IConnection callControlConnection;
    private readonly ILogger logger;
    /// <summary>
    /// Starts false and becomes true only after TryTakeCallLock has locked every call-control
    /// connection.
    /// </summary>
    private readonly BehaviorSubject<bool> lockHeldSubj;
    /// <summary>
    /// Transport IDs that hold a lock; only the keys matter, and every value is true.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> currentLocks;
    /// <summary>
    /// Each emission ends, through TakeUntil, the three subscriptions made after a successful take.
    /// </summary>
    private readonly Subject<Unit> lockReleaseEvent;

    public DeviceCallLock(IConnectionCallLock connectionCallLock, IDevice device, IConnection callControlConnection, ILogger logger)
    {
        this.connectionCallLock = connectionCallLock;
        this.device = device;
        this.callControlConnection = callControlConnection;
        this.logger = logger;
        lockHeldSubj = new BehaviorSubject<bool>(false);
        currentLocks = new ConcurrentDictionary<string, bool>();
        lockReleaseEvent = new Subject<Unit>();
    }

    public IObservable<bool> LockHeld => lockHeldSubj.AsObservable();

    /// <summary>
    /// Only USB and indirect connections take part in call locking.
    /// </summary>
    private static bool IsCallControlConnection(IConnection connection) =>
        connection.Type == ConnectionType.Usb || connection.Type == ConnectionType.Indirect;

    public async Task<bool> TryTakeCallLock()
    {
        // Snapshot, so the count checked below matches the connections actually tried.
        var callControlConnections = device.CurrentConnections.Where(IsCallControlConnection).ToArray();
        foreach (var connection in callControlConnections)
        {
            try
            {
                var transportId = await TakeSingleCallLock(connection);
                currentLocks.TryAdd(transportId, true);
            }
            catch (Exception e)
            {
                logger.WriteException(e);
                // The first failure stops the loop, and the remaining connections are not tried.
                break;
            }
        }

        // Example: with three connections and the second refusing, one lock is held, 1 != 3, so
        // that lock is released and false is returned.
        if (currentLocks.Count != callControlConnections.Length)
        {
            await ReleaseCallLock();
            return false;
        }

        // The subscriptions are set up only after success, so none exist for a failed attempt.
        lockHeldSubj.OnNext(true);
        AcquireLockOnNewConnectionEmit();
        ReleaseLockOnRemovedConnectionEmit();
        ListenForReleasedLocks();
        return true;
    }

    private async Task<string> TakeSingleCallLock(IConnection connection)
    {
        // The request uses the connection's transport ID, but the ID stored afterwards is the one
        // in the response.
        var result = await connectionCallLock.TryTakeCallLock(connection.Id.TransportId);
        if (!result.Acquired)
        {
            throw new SdkUsageException("Failed to acquire call lock on connection " + connection.Id.TransportId);
        }

        return result.TransportId;
    }

    private void ListenForReleasedLocks()
    {
        // Releases reported by the connection layer only drop the local entry, and no release
        // action is sent back; TakeUntil is the only thing that ends this subscription.
        connectionCallLock
            .CallLockReleased
            .TakeUntil(lockReleaseEvent)
            .Subscribe(id =>
            {
                RemoveConnectionLock(id);
            });
    }

    private void AcquireLockOnNewConnectionEmit()
    {
        device
            .ConnectionAdded
            .Where(IsCallControlConnection)
            .TakeUntil(lockReleaseEvent)
            .Subscribe(newConnection =>
            {
                // Runs on the thread pool without being awaited, so a slow lock exchange doesn't
                // hold up the ConnectionAdded stream.
                _ = Task.Run(() => AcquireLockOnNewConnection(newConnection));
            });
    }

    private async Task AcquireLockOnNewConnection(IConnection newConnection)
    {
        // Up to three tries with 100 ms between them, which adds at most 200 ms of waiting.
        var attempts = 3;
        while (attempts > 0)
        {
            try
            {
                var transportId = await TakeSingleCallLock(newConnection);
                // The device lock may have been released while this ran; the new lock goes too.
                if (!lockHeldSubj.Value)
                {
                    await connectionCallLock.ReleaseCallLock(transportId);
                    return;
                }
                // Added only while the device lock is still held, as checked just above.
                currentLocks.TryAdd(transportId, true);
                return; // Success
            }
            catch (Exception e)
            {
                logger.Warn(e, "Failed to acquire call lock on new connection");
                attempts--;
                if (attempts > 0)
                {
                    await Task.Delay(100); // Wait 100ms before next attempt
                }
            }
        }
        // All attempts failed
        logger.Write("Failed to acquire the call lock on a new connection. Another softphone running an old SDK has most likely acquired this lock.", LogLevel.Warning);
    }

    private void ReleaseLockOnRemovedConnectionEmit()
    {
        device
            .ConnectionRemoved
            .Where(IsCallControlConnection)
            .TakeUntil(lockReleaseEvent)
            .Subscribe(removedConnection =>
            {
                // Runs without being awaited, like acquisition, so release round trips (up to 3 s
                // each) don't block the ConnectionRemoved stream.
                _ = Task.Run(() => ReleaseCallLockOnConnectionRemoval(removedConnection));
            });
    }

    private async Task ReleaseCallLockOnConnectionRemoval(IConnection removedConnection)
    {
        // Losing the connection this lock was built around releases the whole device lock; any
        // other connection releases only its own entry.
        if (removedConnection == callControlConnection)
        {
            await ReleaseCallLock();
        }
        else
        {
            await ReleaseSingleCallLock(removedConnection.Id.TransportId);
        }
    }

    /// <inheritdoc />
    public async Task ReleaseCallLock()
    {
        // Emitting first stops the subscriptions from starting new acquisitions or removals during
        // the release loop.
        lockReleaseEvent.OnNext(Unit.Default);
        // The keys are copied because ReleaseSingleCallLock removes entries while the loop runs.
        var currentLocksCopy =  currentLocks.Select(i => i.Key).ToList();
        foreach (var transportId in currentLocksCopy)
        {
            await ReleaseSingleCallLock(transportId);
        }

        // Clears anything left over, such as entries added after the copy was taken.
        currentLocks.Clear();
    }

    private async Task ReleaseSingleCallLock(string transportId)
    {
        // A release is sent only for an ID still in the set, so an ID already dropped, for example
        // by the released-lock subscription, is not released twice.
        if (RemoveConnectionLock(transportId))
        {
            await connectionCallLock.ReleaseCallLock(transportId);
        }
    }

    private bool RemoveConnectionLock(string transportId)
    {
        var removed = currentLocks.TryRemove(transportId, out _);
        if (removed)
        {
            // When the last lock goes, or the device has no connections left, the subscriptions
            // end and LockHeld turns false; in the second case any other entries stay in
            // currentLocks.
            if (currentLocks.IsEmpty || device.CurrentConnections.Count == 0)
            {
                lockReleaseEvent.OnNext(Unit.Default);
                lockHeldSubj.OnNext(false);
            }
        }

        return removed;
    }
}
