/*
 * Queues hold and resume requests on the shared command queue. When each request runs, it checks
 * the call count in the call state, sends hold and hook commands to the call control, and waits
 * for the matching hook-switch signal before the queued task completes.
 */
using System;
using System.Linq;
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

internal class HoldHandler
{
    private readonly ICallControl _callControl;
    private readonly ICallState   _callState;
    private readonly CommandQueue _commandQueue;
    private readonly AwaitSignals _awaitSignals;

    public HoldHandler(ICallControl callControl, ICallState callState, CommandQueue commandQueue,
        AwaitSignals  awaitSignals)
    {
        _callControl  = callControl;
        _callState    = callState;
        _commandQueue = commandQueue;
        _awaitSignals = awaitSignals;
    }

    public Task QueueSetHold(HoldState newHoldState, SignalSource signalSource)
    {
        return _commandQueue.PushToQueue(() => SetHold(newHoldState, signalSource));
    }

    public Task QueueToggleHold(SignalSource signalSource)
    {
        // The target comes from the state when the request is queued, not when it runs: OnHold
        // queues NotOnHold, while NotOnHold or NoOngoingCalls queues OnHold.
        return QueueSetHold(_callState.CurrentState.HoldState == HoldState.OnHold
                            ? HoldState.NotOnHold
                            : HoldState.OnHold,
            signalSource);
    }

    private async Task SetHold(HoldState newHoldState, SignalSource source)
    {
        // With no calls, a device request returns without sending any command, while an
        // application request throws.
        if (_callState.CurrentState.OngoingCalls == 0)
        {
            if (source.FromDevice == false)
            {
                var action = newHoldState == HoldState.OnHold ? "hold" : "resume";

                throw new SdkUsageException($"Cannot {action} call as there are no calls in progress.");
            }
        }
        else if (_callState.CurrentState.OngoingCalls > 1 && newHoldState == HoldState.NotOnHold)
        {
            // Resuming with more than one call uses its own sequence, which updates the state only
            // after the device answers.
            await ResumeWhileMultiple();
        }
        else
        {
            _callState.TransitionTo(s => s with { HoldState = newHoldState });

            var isHooked           = newHoldState == HoldState.NotOnHold;
            var isOnHold           = newHoldState == HoldState.OnHold;
            var awaitedSignalTypes = new[] { (SignalType.HookSwitch, isHooked) };

            // Listening starts before any command is sent, and Replay(1) keeps the signal, so one
            // that arrives before the await is still seen.
            var listenSignal =
                _awaitSignals
                    .Listen(awaitedSignalTypes)
                    .Replay(1)
                    .Hot();

            // Holding sets hold before going on-hook; resuming goes off-hook before clearing hold.
            if (isOnHold)
            {
                _callControl.Hold(isOnHold);
                _callControl.OffHook(isHooked);
            }
            else
            {
                _callControl.OffHook(isHooked);
                _callControl.Hold(isOnHold);
            }

            await listenSignal.FirstAsync();
        }
    }


    private async Task ResumeWhileMultiple()
    {
        var promise = _awaitSignals.Listen((SignalType.HookSwitch, true)).ShareLastHot();

        _callControl.OffHook(true);

        // Hold is cleared and then set again while off-hook, and NotOnHold is recorded only after
        // the hook-switch signal arrives.
        _callControl.Hold(false);
        _callControl.Hold(true);

        await promise;

        _callState.TransitionTo(s => s with { HoldState = HoldState.NotOnHold });
    }
}
