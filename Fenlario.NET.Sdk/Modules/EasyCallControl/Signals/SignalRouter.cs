/*
 * Turns accepted device signals into call state changes. GetExtendedSignals asks the call state
 * whether to ignore each device signal, and Share makes that check run once per signal for all
 * listeners. Accepted and ignored signals are both logged. Accepted hook switch, mute, flash and
 * reject signals are mapped to controller actions, based on the current incoming call state and
 * ongoing call count. Every subscription ends at teardown through the TakeUntil in
 * GetExtendedSignals.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Modules.CallControl.Signals;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl.Signals
{
    internal class SignalRouter
    {
        private ICallState callState;
        private ICallStateController callStateController;
        private IObservable<ICallControlSignal> deviceSignals;
        private Core.Types.ILogger logger;

        public SignalRouter(
            ICallState callState,
            ICallStateController callStateController,
            IObservable<ICallControlSignal> deviceSignals,
            Core.Types.ILogger logger
        )
        {
            this.callState = callState;
            this.callStateController = callStateController;
            this.deviceSignals = deviceSignals;
            this.logger = logger;
        }

        public void SetupSignalListeners()
        {
            // Without Share, each of the six subscriptions would re-subscribe to the device
            // signals and call ShouldIgnore separately for the same signal.
            var sharedExtendedDeviceSignals = GetExtendedSignals().Share();

            var acceptedDeviceSignals = sharedExtendedDeviceSignals
                .Where(signal => signal.Success)
                .Select(tuple => tuple.Signal);

            var ignoredDeviceSignals = sharedExtendedDeviceSignals
                .Where(signal => !signal.Success)
                .Select(tuple => tuple.Signal);

            acceptedDeviceSignals.Subscribe(signal =>
            {
                logger.Write(
                    $"Accepted signal: {signal.Type} [{signal.Value}]",
                    LogLevel.Info,
                    StackLayer.NetLib
                );
            });

            ignoredDeviceSignals.Subscribe(signal =>
            {
                logger.Write(
                    $"Ignored signal: {signal.Type} [{signal.Value}]",
                    LogLevel.Info,
                    StackLayer.NetLib
                );
            });

            acceptedDeviceSignals
                .Where(signal => signal.Type == SignalType.HookSwitch)
                .Subscribe(signal =>
                {
                    // Off-hook while an incoming call is waiting answers it and ends any current
                    // call, then returns. The call-start check below is therefore skipped.
                    if (
                        signal.Value
                        && callState.CurrentState.IncomingCall
                            == IncomingCallState.AwaitingResponse
                    )
                    {
                        callStateController.AcceptIncomingCall(
                            AcceptIncomingCallBehavior.EndCurrent,
                            SignalSource.Device
                        );
                        return;
                    }
                    else if (!signal.Value && callState.CurrentState.OngoingCalls > 0)
                    {
                        // On-hook during a call while another call is ringing goes to OffHook;
                        // with no call ringing it ends the call.
                        if (
                            callState.CurrentState.IncomingCall
                            == IncomingCallState.AwaitingResponse
                        )
                        {
                            callStateController.OffHook();
                        }
                        else
                        {
                            callStateController.EndCall(SignalSource.Device);
                        }
                    }

                    // Reads CurrentState again after the branches above. Example: off-hook with no
                    // calls and no incoming call starts a call from the device.
                    if (signal.Value && callState.CurrentState.OngoingCalls == 0)
                    {
                        callStateController.StartCall(SignalSource.Device);
                    }
                });

            acceptedDeviceSignals
                .Where(signal => signal.Type == SignalType.PhoneMute)
                .Subscribe(_ =>
                {
                    // Every accepted mute press toggles mute, whatever its value.
                    callStateController.ToggleMute(SignalSource.Device);
                });

            acceptedDeviceSignals
                .Where(signal => signal.Type == SignalType.Flash)
                .Subscribe(async _ =>
                {
                    // Priority: answer a waiting incoming call and hold the current one; otherwise
                    // swap when more than one call is ongoing; otherwise toggle hold. For example,
                    // two ongoing calls and nothing ringing means a swap.
                    if (
                        callState.CurrentState.IncomingCall
                        == IncomingCallState.AwaitingResponse
                    )
                    {
                        await callStateController.AcceptIncomingCall(
                            AcceptIncomingCallBehavior.HoldCurrent,
                            SignalSource.Device
                        );
                    }
                    else if (callState.CurrentState.OngoingCalls > 1)
                    {
                        await callStateController.SwapCalls();
                    }
                    else
                    {
                        await callStateController.ToggleHold(SignalSource.Device);
                    }
                });

            acceptedDeviceSignals
                .Where(signal => signal.Type == SignalType.RejectCall)
                .Subscribe(_ =>
                {
                    // Reject presses with no incoming call waiting have no effect.
                    if (
                        callState.CurrentState.IncomingCall
                        == IncomingCallState.AwaitingResponse
                    )
                    {
                        callStateController.RejectIncomingCall();
                    }
                });
        }

        /// <summary>
        /// Pairs each device signal with Success = not ignored, evaluated when the signal arrives.
        /// The stream completes on the controller's teardown.
        /// </summary>
        internal IObservable<(ICallControlSignal Signal, bool Success)> GetExtendedSignals()
        {
            return deviceSignals
                .Select(signal =>
                {
                    var shouldAccept = !callState.ShouldIgnore(signal);

                    return (Signal: signal, Success: shouldAccept);
                })
                .TakeUntil(callStateController.OnTeardown);
        }
    }
}
