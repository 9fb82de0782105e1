using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl.Commands
{
    /// <summary>
    /// Swapping only flips a toggle in the call state; no signal is sent to the device here.
    /// </summary>
    internal class SwapHandler
    {
        private readonly ICallState callState;
        private readonly CommandQueue commandQueue;

        public SwapHandler(ICallState callState, CommandQueue commandQueue)
        {
            this.callState = callState;
            this.commandQueue = commandQueue;
        }

        /// <summary>
        ///     Toggle placement of the held and current call. Only affects the call on hold and the current call.
        /// </summary>
        /// <exception cref="SdkUsageException">Cannot invoke with less than two calls currently ongoing.</exception>
        public Task QueueSwapCalls()
        {
            return commandQueue.PushToQueue(SwapCalls);
        }

        private void SwapCalls()
        {
            // Two ongoing calls are needed, one active and one held.
            if (callState.CurrentState.OngoingCalls < 2)
            {
                throw new SdkUsageException("No calls to swap between. There should be at least one current call and one call on hold.");
            }

            // SwapToggle alternates between 0 and 1; any other value becomes 1.
            callState.TransitionTo(s => s with {SwapToggle = s.SwapToggle == 1 ? 0 : 1});
        }
    }
}
