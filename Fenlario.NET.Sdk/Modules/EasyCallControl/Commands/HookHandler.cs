/*
 * Starts and ends calls through the shared command queue, keeping the ongoing-call count, hold
 * state and mute state in step with the hook, hold and mute commands sent to the call control. The
 * first call takes the call lock, and ending the last call or all calls releases it. Starting and
 * ending each pick a path from the current state. Several paths wait for hook-switch signals
 * before they finish, and also accept flash signals when the request came from the device.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Modules.CallControl;
using Fenlario.NET.Sdk.Modules.CallControl.Signals;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Helpers;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using Fenlario.NET.Sdk.Utilities;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl.Commands;

internal class HookHandler
{
    private readonly ICallControl _callControl;
    private readonly CallLockHandler _callLockHandler;
    private readonly ICallState _callState;
    private readonly CommandQueue _commandQueue;
    private readonly AwaitSignals    _awaitSignals;

    public HookHandler(ICallControl callControl, CallLockHandler callLockHandler,
        ICallState   callState,      CommandQueue      commandQueue,
        AwaitSignals awaitSignals)
    {
        _callControl     = callControl;
        _callLockHandler = callLockHandler;
        _callState       = callState;
        _commandQueue    = commandQueue;
        _awaitSignals    = awaitSignals;
    }

    public Task QueueStartCall(SignalSource source)
    {
        return _commandQueue.PushToQueue(() => StartCall(source));
    }

    public Task QueueEndCall(SignalSource source, bool endAll = false)
    {
        return _commandQueue.PushToQueue(() => EndCall(source, endAll));
    }

    public Task QueueEndAllCalls(SignalSource source)
    {
        return _commandQueue.PushToQueue(() => EndCall(source, endAll: true));
    }

    public async Task StartCall(SignalSource source)
    {
        // Both start and end refuse to act while an incoming call awaits a response.
        if (_callState.CurrentState.IncomingCall == IncomingCallState.AwaitingResponse)
        {
            throw new SdkUsageException("Cannot start a new call while another call is incoming. " +
                                        "If you wish to answer/accept the incoming call, please use AcceptIncomingCall/RejectIncomingCall instead.");
        }
        
        // Hold is checked before the call count, so a start while on hold takes that path even
        // when calls are ongoing; whichever path runs, the count below then grows by one, for
        // example 0 to 1.
        if (_callState.CurrentState.HoldState == HoldState.OnHold)
        {
            StartNewCallWhileOnHold();
        }
        else if (_callState.CurrentState.OngoingCalls == 0)
        {
            await StartFirstCall(source);
        }
        else
        {
            StartSubsequentCalls();
        }

        _callState.TransitionTo(s => s with { OngoingCalls = s.OngoingCalls + 1 });
    }

    public async Task EndCall(SignalSource source, bool endAll = false)
    {
        if (_callState.CurrentState.IncomingCall == IncomingCallState.AwaitingResponse)
        {
            throw new SdkUsageException("Cannot end a call while another call is incoming. " +
                                        "If you wish to answer/accept the incoming call, please use AcceptIncomingCall/RejectIncomingCall instead.");
        }
        
        // Unlike hold requests, this check throws for device requests too.
        if (_callState.CurrentState.OngoingCalls == 0)
        {
            throw new SdkUsageException("Cannot end call as there are no calls in progress.");
        }
        
        // Either the last call or an end-all request ends every call.
        if (_callState.CurrentState.OngoingCalls == 1 || endAll)
        {
            await EndAllCalls();
        }
        else if (_callState.CurrentState.HoldState == HoldState.OnHold)
        {
            // Ending a call while on hold only lowers the count and sends no device command.
            EndCallWhileOnHold();
        }
        else
        {
            await EndCurrentCall(source);
        }
    }

    
    private async Task StartFirstCall(SignalSource source)
    {
        // The lock is taken only for the first call and is kept until EndAllCalls releases it.
        await _callLockHandler.TakeCallLock();

        // A device-initiated start passes an empty list of signal types, while an application
        // start waits for the hook switch to report off-hook.
        var awaitedSignalTypes = source.FromDevice
            ? Array.Empty<(SignalType, bool)>()
            : new[] { (SignalType.HookSwitch, true) };

        using var awaitSignal =
            _awaitSignals
                .Listen(awaitedSignalTypes)
                .Replay(1)
                .Hot();

        _callControl.OffHook(true);

        await awaitSignal.FirstAsync();

        // A fresh first call starts neither held nor muted.
        _callState.TransitionTo(s => s with { HoldState = HoldState.NotOnHold, MuteState = MuteState.Unmuted });
    }

    private void StartSubsequentCalls()
    {
        // Another call while one is active only sets hold, and no signal is awaited.
        _callControl.Hold(true);
    }

    private void StartNewCallWhileOnHold()
    {
        _callControl.OffHook(true);
        _callControl.Hold(true);
        _callState.TransitionTo(s => s with { HoldState = HoldState.NotOnHold });
    }

    private async Task EndAllCalls()
    {
        // The state is reset before the commands go out, and the lock is released last.
        _callState.TransitionTo(state => state with
            {
                HoldState    = HoldState.NoOngoingCalls,
                MuteState    = MuteState.NoOngoingCalls,
                OngoingCalls = 0
            });
        _callControl.Mute(false);
        _callControl.OffHook(false);
        _callControl.Hold(false);

        await _callLockHandler.ReleaseCallLock();
    }
    
    /// <summary>
    /// Sends only the on-hook command through the queue and leaves the call count, state and lock
    /// untouched.
    /// </summary>
    internal Task QueueOffHook()
    {
        return _commandQueue.PushToQueue(() =>
        {
            _callControl.OffHook(false);
        });
    }

    private async Task EndCurrentCall(SignalSource source)
    {
        // The count drops before ResumeNextCall reads it: with 3 calls it becomes 2 and hold is
        // set again, while with 2 calls it becomes 1 and hold is cleared for the single remaining
        // call.
        _callState.TransitionTo(s => s with { OngoingCalls = s.OngoingCalls - 1 });

        // The hold acknowledgement is awaited before the resume commands are sent.
        await SendHoldCallSignalAndWaitForAck(source);

        await ResumeNextCall(source);
    }

    private IObservable<Unit> SendHoldCallSignalAndWaitForAck(SignalSource source)
    {
        // Device requests also accept a flash signal alongside hook-switch false.
        var expectedSignals = source.FromDevice
            ? new[] { (SignalType.HookSwitch, false), (SignalType.Flash, true) }
            : new[] { (SignalType.HookSwitch, false) };
        // Listening begins before the commands are sent so an early acknowledgement is not missed;
        // the caller awaits the returned observable.
        var listenToExpectedSignals = _awaitSignals
            .Listen(expectedSignals)
            .ShareLastHot();

        _callControl.Hold(true);
        _callControl.OffHook(false);

        return listenToExpectedSignals;
    }

    private IObservable<Unit> ResumeNextCall(SignalSource source)
    {
        // Resuming follows the same pattern: listen first, then go off-hook and set hold from the
        // updated count.
        var awaitedSignals = source.FromDevice
            ? new[] { (SignalType.HookSwitch, true), (SignalType.Flash, true) }
            : new[] { (SignalType.HookSwitch, true) };
        var listenSignal =
            _awaitSignals
                .Listen(awaitedSignals)
                .ShareLastHot();

        _callControl.OffHook(true);
        _callControl.Hold(_callState.CurrentState.OngoingCalls != 1);

        return listenSignal;
    }

    private void EndCallWhileOnHold()
    {
        _callState.TransitionTo(s => s with { OngoingCalls = s.OngoingCalls - 1 });
    }
}
