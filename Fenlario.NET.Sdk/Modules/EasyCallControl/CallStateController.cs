/*
 * Builds the handlers that carry out call-control commands and routes each public operation to one
 * of them. All handlers share one CallState, one CommandQueue and one CallLockHandler. The hook
 * and hold handlers also share one AwaitSignals built on the device signal stream. Each operation
 * returns the task from the handler's Queue method unchanged, so callers await whatever that
 * method returns.
 */
using System.Reactive;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Modules.CallControl;
using Fenlario.NET.Sdk.Modules.CallControl.Signals;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Commands;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Helpers;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Types;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl;

internal sealed class CallStateController : ICallStateController, IDisposable
{
    private readonly HoldHandler holdHandler;
    private readonly MuteHandler muteHandler;
    private readonly IncomingCallHandler incomingCallHandler;
    private readonly HookHandler hookHandler;
    private readonly SwapHandler swapHandler;
    private readonly TeardownHandler teardownHandler;
    private readonly CallState callState;

    private readonly CommandQueue commandQueue;

    public CallStateController(ICallControl callControl, IObservable<ICallControlSignal> deviceSignals, CallState callState, ILogger logger)
    {
        // Construction follows the dependencies: the lock handler feeds the teardown handler,
        // which the command queue needs, and the queue and AwaitSignals must exist before the
        // handlers that take them.
        var callLockHandler = new CallLockHandler(callControl, callState, logger);
        teardownHandler = new TeardownHandler(callState, callLockHandler, logger);
        commandQueue = new CommandQueue(teardownHandler);

        var awaitSignals = new AwaitSignals(deviceSignals, callState, logger);

        hookHandler = new HookHandler(callControl, callLockHandler, callState, commandQueue, awaitSignals);
        muteHandler = new MuteHandler(callControl, callState, commandQueue);
        holdHandler = new HoldHandler(callControl, callState, commandQueue, awaitSignals);
        // The incoming-call handler receives the hook handler, so hookHandler has to be built
        // first.
        incomingCallHandler = new IncomingCallHandler(callControl, callLockHandler, callState, hookHandler, commandQueue);
        swapHandler = new SwapHandler(callState, commandQueue);

        this.callState = callState;
    }

    /// <summary>
    /// Disposes the teardown handler first, then the shared CallState, whose later state changes
    /// are then dropped, and finally the command queue.
    /// </summary>
    public void Dispose()
    {
        teardownHandler.Dispose();
        callState.Dispose();
        commandQueue.Dispose();
    }

    /// <summary>
    /// Reads the shared CallState directly, so it reflects the last transition made by any handler.
    /// </summary>
    public InternalState CurrentState => callState.CurrentState;

    #region Signal handling / Command handling
    public Task SetHold(HoldState holdState, SignalSource source)
        => holdHandler.QueueSetHold(holdState, source);

    public Task ToggleHold(SignalSource source)
        => holdHandler.QueueToggleHold(source);

    public Task SetMute(MuteState muteState, SignalSource source)
        => muteHandler.QueueSetMute(muteState, source);

    public Task ToggleMute(SignalSource source)
        => muteHandler.QueueToggleMute(source);

    public Task AcceptIncomingCall(AcceptIncomingCallBehavior behavior, SignalSource source)
        => incomingCallHandler.QueueAcceptIncomingCall(behavior, source);

    public Task RejectIncomingCall()
        => incomingCallHandler.QueueRejectIncomingCall();

    public Task<bool> SignalIncomingCall(int ringTimeout)
        => incomingCallHandler.QueueSignalIncomingCall(ringTimeout);

    public Task StartCall(SignalSource source)
        => hookHandler.QueueStartCall(source);

    /// <summary>
    /// EndCall and EndAllCalls both go to the hook handler; EndCall passes false as its second
    /// argument.
    /// </summary>
    public Task EndCall(SignalSource source)
        => hookHandler.QueueEndCall(source, false);

    public Task EndAllCalls(SignalSource source)
        => hookHandler.QueueEndAllCalls(source);

    public Task OffHook()
        => hookHandler.QueueOffHook();

    public Task SwapCalls()
        => swapHandler.QueueSwapCalls();

    public IObservable<Unit> OnTeardown => teardownHandler.OnTeardown;
    public Task Teardown(bool tryReleaseCallLock)
        => teardownHandler.Teardown(tryReleaseCallLock);
    #endregion
}
