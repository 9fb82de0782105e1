/*
 * Ends an Easy Call Control instance. Teardown unsubscribes the call state, marks the instance
 * inactive, announces this on OnTeardown and can force-release the call lock. Other code calls
 * CheckActive to refuse work after that point.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl.Commands
{
    internal sealed class TeardownHandler : ITeardownHandler, IDisposable
    {
        private readonly CallState callState;
        private readonly CallLockHandler callLockHandler;
        private readonly ILogger logger;
        private bool tornDown;
        private readonly BehaviorSubject<bool> teardownState = new BehaviorSubject<bool>(false);

        public TeardownHandler(CallState callState, CallLockHandler callLockHandler, ILogger logger)
        {
            this.callState = callState;
            this.callLockHandler = callLockHandler;
            this.logger = logger;
            // Skip(1) drops the initial false that the subject replays to each new subscriber, so
            // a subscriber made before teardown sees only the teardown value.
            OnTeardown = teardownState.Skip(1).Noop();
        }

        public void Dispose()
        {
            teardownState.Dispose();
        }

        /// <summary>
        /// Emits when this class has been torn down.
        /// </summary>
        public IObservable<Unit> OnTeardown { get; }

        /// <summary>
        /// Clean up subscriptions and prevent further use of this instance.
        /// Create new Easy Call Control instance to continue usage.
        /// </summary>
        public async Task Teardown(bool tryReleaseCallLock = true)
        {
            // A second teardown throws rather than being ignored.
            if (tornDown)
            {
                throw new SdkUsageException("Easy Call Control instance already torn down.");
            }

            // State subscriptions are dropped and the flag is set before the notification and the
            // lock release, so CheckActive already fails while the lock is still being released.
            callState.UnsubscribeState();
            tornDown = true;
            teardownState.OnNext(tornDown);

            // With false the call lock is left as it is; otherwise it is force-released, and the
            // completion log line is written only after that finishes.
            if (tryReleaseCallLock)
            {
                await callLockHandler.ForceReleaseCallLock();
            }

            logger.Write("Teardown complete. Create new Easy Call Control instance to continue usage.", LogLevel.Info, StackLayer.NetLib);
        }

        /// <summary>
        /// Throws error if this instance has been torn down. 
        /// </summary>
        public void CheckActive()
        {
            if (tornDown)
            {
                throw new SdkUsageException("Inactive instance. Either device disconnected or teardown was called. Create new EasyCallControl instance to continue usage.");
            }
        }
    }
}
