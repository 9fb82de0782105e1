/*
 * Holds the caller's starting state for single-call control and rejects being muted without an
 * active call.
 */
using Fenlario.NET.Sdk.Core;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl
{
    public sealed class SingleInitialState
    {
        public bool CallActive { get; }
        public bool IsMuted { get; }

        public SingleInitialState(bool callActive = false, bool isMuted = false)
        {
            CallActive = callActive;
            IsMuted = isMuted;

            // Only (false, true) throws; the other three combinations are valid.
            if (!CallActive && IsMuted)
                throw new SdkUsageException(
                    "Invalid parameter: isMuted cannot be true if callActive is false."
                );
        }
    }
}
