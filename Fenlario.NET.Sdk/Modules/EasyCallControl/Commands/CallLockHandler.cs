/*
 * Keeps the device's call lock held for this application. TakeCallLock requests the lock from call
 * control once and caches the outcome in hasLock. ReleaseCallLock hands the lock back only when no
 * calls are ongoing. ForceReleaseCallLock hands it back whenever it is held, whatever the call
 * count.
 */
using System;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Modules.CallControl;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl.Commands
{
    internal class CallLockHandler
    {
        private ICallControl callControl;
        private ICallState callState;
        private Core.Types.ILogger logger;
        private bool hasLock;

        public CallLockHandler(
            ICallControl callControl,
            ICallState callState,
            Core.Types.ILogger logger
        )
        {
            this.callControl = callControl;
            this.callState = callState;
            this.logger = logger;
        }

        public async Task TakeCallLock()
        {
            // Once the lock is held, repeated calls return at once without asking call control
            // again.
            if (hasLock)
                return;

            try
            {
                hasLock = await callControl.TakeCallLock();
            }
            catch (Exception exception)
            {
                // A failing request is treated as holding the lock: the error is only logged as a
                // warning. Only an explicit false from call control makes this method throw.
                hasLock = true;
                logger.Write(
                    exception.Message,
                    LogLevel.Warning,
                    StackLayer.NetLib
                );
            }

            if (!hasLock)
                throw new SdkUsageException(
                    "Device is used by another softphone. Only one application can use the device at a time."
                );
        }

        public async Task ReleaseCallLock()
        {
            // With one or more ongoing calls nothing is released. With zero calls the release is
            // requested even if hasLock is already false.
            if (callState.CurrentState.OngoingCalls == 0)
            {
                await callControl.ReleaseCallLock();
                hasLock = false;
            }
        }

        public async Task ForceReleaseCallLock()
        {
            if (hasLock)
            {
                await callControl.ReleaseCallLock();
                hasLock = false;
            }
        }
    }
}
