/*
 * Runs the incoming-call flow of Easy Call Control through a shared command queue. Signalling
 * takes the call lock, marks the call AwaitingResponse and rings the device. It then watches the
 * shared call state until that state turns Accepted or Rejected or the ring times out. Accept and
 * reject commands move that state, which ends the watch. Accept also drives the hook handler to
 * start or replace calls, while reject stops ringing and releases the call lock.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Modules.CallControl;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl.Commands
{
    internal class IncomingCallHandler
    {
        private readonly ICallControl callControl;
        private readonly CallLockHandler callLockHandler;
        private readonly ICallState callState;
        private readonly HookHandler hookHandler;
        private readonly CommandQueue commandQueue;

        public IncomingCallHandler(ICallControl callControl, CallLockHandler callLockHandler, ICallState callState, HookHandler hookHandler, CommandQueue commandQueue)
        {
            this.callControl = callControl;
            this.callLockHandler = callLockHandler;
            this.callState = callState;
            this.hookHandler = hookHandler;
            this.commandQueue = commandQueue;
        }

        /// <summary>
        /// Accept an incoming call. Please call SignalIncomingCall before calling this.
        /// </summary>
        public Task QueueAcceptIncomingCall(AcceptIncomingCallBehavior behavior, SignalSource source)
        {
            return commandQueue.PushToQueue(() => AcceptIncomingCall(behavior, source));
        }

        /// <summary>
        /// Reject an incoming call.
        /// </summary>
        public Task QueueRejectIncomingCall()
        {
            return commandQueue.PushToQueue(RejectIncomingCall);
        }
        
        /// <summary>
        /// Notify the connected device of an incoming call and start ringing it.
        /// </summary>
        /// <returns>Whether the device accepted or rejected the incoming call</returns>
        public Task<bool> QueueSignalIncomingCall(int ringTimeout = 15000)
        {
            var promise = new TaskCompletionSource<bool>();
            // The queued lambda completes as soon as the subscription is made; the answer arrives
            // later through the state stream and resolves the promise.
            var handle = commandQueue.PushToQueue(async () =>
            {
                (await SignalIncomingCall(ringTimeout)).Subscribe(isAccepted =>
                {
                    // Resolves with the answer. The error and completion handlers resolve with
                    // false, so a stream that ends without an answer, as when the state returns to
                    // NoIncoming first, reads as a rejection.
                    promise.TrySetResult(isAccepted);
                    UpdateIncomingCallState(IncomingCallState.NoIncoming);
                }, err => { promise.TrySetResult(false); },
                () => { promise.TrySetResult(false); });
            });

            // A fault of the queued work, whether already visible when the push returns or later,
            // fails the promise, so the caller never waits on a ring that was not started.
            handle.ContinueWith(
                faulted => promise.TrySetException(faulted.Exception.InnerException),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);

            return promise.Task;
        }

        private async Task<IObservable<bool>> SignalIncomingCall(int ringTimeout)
        {
            // The lock is taken before the state changes or the ring starts; accepting keeps it,
            // and in this class only RejectIncomingCall releases it.
            await callLockHandler.TakeCallLock();
            UpdateIncomingCallState(IncomingCallState.AwaitingResponse);
            callControl.Ring(true);
            // ringTimeout is in milliseconds. With the default 15000, no answer within 15 s makes
            // Catch run RejectIncomingCall, which sets Rejected, and the current state is then
            // emitted and mapped to false. If that reject throws because the state has left
            // AwaitingResponse, the subscriber's error handler also yields false.
            return callState.InternalState.TakeWhile(state => state.IncomingCall != IncomingCallState.NoIncoming)
                .Where(state => state.IncomingCall == IncomingCallState.Accepted || state.IncomingCall == IncomingCallState.Rejected)
                .Take(1)
                .Timeout(TimeSpan.FromMilliseconds(ringTimeout)).Catch<InternalState, Exception>(ex => RejectIncomingCall().ToObservable().Select(_ => callState.CurrentState))
                .Select(newState => newState.IncomingCall == IncomingCallState.Accepted);
        }
        
        private async Task AcceptIncomingCall(AcceptIncomingCallBehavior behavior, SignalSource source)
        {
            // Accept and reject both require AwaitingResponse, so a second answer to the same call
            // throws.
            if (callState.CurrentState.IncomingCall != IncomingCallState.AwaitingResponse)
            {
                throw new SdkUsageException("Cannot accept as there are no incoming calls.");
            }
            
            // ResolvingResponse does not pass the signal's Accepted/Rejected filter, so the
            // waiting caller is not resolved while the hook handler is still working.
            UpdateIncomingCallState(IncomingCallState.ResolvingResponse);
            callControl.Ring(false);
            
            // With no ongoing calls or the current call on hold, the new call simply starts; for
            // example, OngoingCalls 0 with EndCurrent still only calls StartCall.
            if (callState.CurrentState.HoldState == HoldState.OnHold || callState.CurrentState.OngoingCalls == 0)
            {
                await hookHandler.StartCall(source);
            } 
            else if (behavior == AcceptIncomingCallBehavior.EndCurrent)
            {
                await hookHandler.EndCall(source, false);
                await hookHandler.StartCall(source);
            }
            else if (behavior == AcceptIncomingCallBehavior.PutOnHold)
            {
                await hookHandler.StartCall(source);
            }
            
            // Setting Accepted is what ends the signal's wait with true; the new call is marked
            // not on hold.
            callState.TransitionTo(s => s with
            {
                IncomingCall = IncomingCallState.Accepted,
                HoldState = HoldState.NotOnHold
            });
        }

        private async Task RejectIncomingCall()
        {
            if (callState.CurrentState.IncomingCall != IncomingCallState.AwaitingResponse)
            {
                throw new SdkUsageException("Cannot reject as there are no incoming calls.");
            }

            callControl.Ring(false);
            // Rejected ends the signal's wait with false before the lock is released.
            UpdateIncomingCallState(IncomingCallState.Rejected);
            await callLockHandler.ReleaseCallLock();
        }

        private void UpdateIncomingCallState(IncomingCallState incomingCallState)
        {
            callState.TransitionTo(s => s with {IncomingCall = incomingCallState});
        }
    }
}
