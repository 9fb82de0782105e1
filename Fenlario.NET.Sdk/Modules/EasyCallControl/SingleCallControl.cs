/*
 * Call control limited to one call at a time, built on the shared easy call control base. It
 * exposes the call state's CallActive stream and refuses to start a second call. Incoming calls
 * are accepted by ending the current one. Flash signals are always ignored for this mode.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Modules.CallControl.Signals;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Commands;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Types;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl
{
    internal class SingleCallControl : EasyCallControlBase, ISingleCallControl
    {
        private readonly ICallStateController callStateController;

        public SingleCallControl(
            IConnection connection,
            IObservable<Unit> onDisconnect,
            IObservable<ICallControlSignal> deviceSignals,
            ICallStateController callStateController,
            ICallState callState,
            Core.Types.ILogger logger
        )
            : base(
                connection,
                onDisconnect,
                deviceSignals,
                callStateController,
                callState,
                logger
            )
        {
            this.callStateController = callStateController;

            // Taken once from the call state at construction, so the same observable is used for
            // the lifetime of this object.
            CallActive = callState.CallActive;
            
            // Always ignore flash button event
            callState.AlwaysIgnore(SignalType.Flash);
        }

        public IObservable<bool> CallActive { get; }

        public override async Task StartCall()
        {
            // Only exactly one ongoing call blocks a new start; any other count goes on to the
            // controller.
            if (callStateController.CurrentState.OngoingCalls == 1)
                throw new SdkUsageException("Please end the call before starting a new one.");

            await callStateController.StartCall(SignalSource.Softphone);
        }

        public Task AcceptIncomingCall()
        {
            // In single-call mode, accepting an incoming call ends the current call rather than
            // holding it.
            return callStateController.AcceptIncomingCall(
                AcceptIncomingCallBehavior.EndCurrent,
                SignalSource.Softphone
            );
        }
    }
}
