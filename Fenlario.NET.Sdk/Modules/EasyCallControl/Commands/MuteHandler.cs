/*
 * Changes the mute state of a call through the shared command queue. The queued command checks the
 * current state, mutes or unmutes the device, and then records the new mute state.
 */
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Modules.CallControl;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Types;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl.Commands
{
    internal class MuteHandler
    {
        private readonly ICallControl callControl;
        private readonly ICallState callState;
        private readonly CommandQueue commandQueue;

        public MuteHandler(ICallControl callControl, ICallState callState, CommandQueue commandQueue)
        {
            this.callControl = callControl;
            this.callState = callState;
            this.commandQueue = commandQueue;
        }
        
        /// <summary>
        /// Set mute state
        /// </summary>
        /// <param name="muteState">New mute state</param>
        public Task QueueSetMute(MuteState muteState, SignalSource source)
        {
            return commandQueue.PushToQueue(() => SetMute(muteState, source));
        }
        
        /// <summary>
        /// Toggle mute
        /// </summary>
        public Task QueueToggleMute(SignalSource source)
        {
            // The target is chosen from the state at queue time, not when the command runs; two
            // toggles queued from Unmuted both ask for Muted.
            return QueueSetMute(callState.CurrentState.MuteState == MuteState.Muted ? MuteState.Unmuted : MuteState.Muted, source);
        }
        
        private void SetMute(MuteState muteState, SignalSource source)
        {
            // Only softphone-sourced requests are checked; a device-sourced change is applied even
            // with no call or while on hold.
            if (source.FromSoftphone && callState.CurrentState.OngoingCalls == 0)
            {
                throw new SdkUsageException("You cannot change mute state outside of a call.");
            }
        
            if (source.FromSoftphone && callState.CurrentState.HoldState == HoldState.OnHold)
            {
                throw new SdkUsageException("You cannot change mute state while on hold.");
            }
            
            // The device is updated before the state, so if Mute throws, the recorded state is
            // left unchanged.
            callControl.Mute(muteState == MuteState.Muted);
            callState.TransitionTo(s => s with {MuteState = muteState});
        }
    }
}
