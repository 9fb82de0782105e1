/*
 * Holds the caller's starting call state for multi-call control: the number of ongoing calls and
 * the mute and hold flags. The constructor rejects flag combinations that need at least one call.
 */
using Fenlario.NET.Sdk.Core;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl
{
    public sealed class MultiInitialState
    {
        public uint OngoingCalls { get; }
        public bool IsMuted { get; }
        public bool IsOnHold { get; }

        public MultiInitialState(
            uint ongoingCalls = 0,
            bool isMuted = false,
            bool isOnHold = false
        )
        {
            OngoingCalls = ongoingCalls;
            IsMuted = isMuted;
            IsOnHold = isOnHold;

            // Both checks run after the properties are assigned, so for example (0, true, false)
            // throws on the mute rule.
            if (ongoingCalls == 0 && IsMuted)
                throw new SdkUsageException(
                    "Invalid parameter: isMuted cannot be true if ongoingCalls is zero."
                );

            if (ongoingCalls == 0 && IsOnHold)
                throw new SdkUsageException(
                    "Invalid parameter: isOnHold cannot be true if ongoingCalls is zero."
                );
        }
    }
}
