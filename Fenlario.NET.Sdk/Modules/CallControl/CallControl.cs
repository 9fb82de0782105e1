/*
 * Drives a HID device's call outputs (hold, mute, off-hook and ring) and takes or releases the
 * device call lock. Each output method runs guard checks and then writes a one-byte value to the
 * output usage it found on the HID channel. Two pieces of shared state gate every operation:
 * hasDisconnected, latched by the connection's first disconnect, and lockHeld, a synchronous
 * mirror of the call lock's stream. The same lockHeld mirror and HID channel also feed the
 * incoming signal pipeline exposed as DeviceSignals.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.Comm.Hid;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Modules.CallControl.CallLock;
using Fenlario.NET.Sdk.Modules.CallControl.Signals;

namespace Fenlario.NET.Sdk.Modules.CallControl
{
    /// <inheritdoc />
    internal class CallControl : ICallControl
    {
        /// <summary>
        /// Every output checks disconnection first, then the call lock, then device support, so the
        /// error reported follows that order.
        /// </summary>
        private readonly IDevice device;
        private readonly IHidIOChannel hidChannel;
        private readonly ILogger logger;
        private readonly IDeviceCallLock callLock;
        /// <summary>
        /// Starts false, so every held check fails until the lock's stream emits true.
        /// </summary>
        private readonly BehaviorSubject<bool> lockHeld = new BehaviorSubject<bool>(false);
        private bool hasDisconnected;
        
        /// <inheritdoc />
        public IObservable<ICallControlSignal> DeviceSignals { get; }

        /// <inheritdoc />
        public IObservable<Unit> OnDisconnect { get; }

        /// <inheritdoc />
        public IConnection Connection { get; }

        /// <summary>
        /// CallControl module using IDeviceChannel abstractions
        /// </summary>
        public CallControl(IDevice device, IConnection connection, IHidIOChannel hidChannel, IDeviceCallLock callLock, IObservable<bool> isSoftPhoneInFocus, ILogger logger)
        {
            this.logger = logger;
            this.callLock = callLock;
            // lockHeld mirrors the lock's state so the held checks can read its latest value
            // synchronously.
            this.callLock.LockHeld.Subscribe(lockHeld);
            this.device = device;
            Connection = connection;
            this.hidChannel = hidChannel;
            // The signal pipeline receives the same lockHeld subject that the output checks read,
            // so both see the same lock state.
            var incomingSignals = new CallControlIncomingSignals(hidChannel, isSoftPhoneInFocus, lockHeld, logger);
            DeviceSignals = incomingSignals.Setup();
            OnDisconnect = connection.OnDisconnect;
            // Once the connection drops, every later operation throws; the flag is never reset.
            OnDisconnect.Take(1).Subscribe(_ => { hasDisconnected = true;});
        }

        /// <inheritdoc />
        public void Hold(bool shouldHold)
        {
            CheckHasDisconnected();
            CheckCallLockHeld("The hold state can only be modified when the call lock is held.");
            // Support is checked against the channel's output report only, and this runs after the
            // lock check.
            if (!hidChannel.ContainsUsage(Usage.GnLed.Hold, ReportType.Output))
            {
                throw new FeatureNotSupportedException($"Device {device.Name} does not support any hold functionality.");
            }

            hidChannel.Output(Usage.GnLed.Hold, BoolToArray(shouldHold));
        }

        /// <inheritdoc />
        public void Mute(bool shouldMute)
        {
            CheckHasDisconnected();
            CheckCallLockHeld("The mute state can only be modified when the call lock is held.");
            // Null here means neither the MicMute nor the Mute output usage was found.
            var muteUsage = GetMuteUsage(hidChannel);
            if (muteUsage == null)
            {
                throw new FeatureNotSupportedException($"Device {device.Name} does not support any mute functionality.");
            }

            hidChannel.Output(muteUsage, BoolToArray(shouldMute));
        }

        /// <summary>
        /// Returns the first supported usage in priority order, for example MicMute on a device
        /// that has both, so only one mute output is ever written.
        /// </summary>
        private static Usage? GetMuteUsage(IHidIOChannel channel)
        {
            // MicMute takes precedence over the generic Mute usage when the device has both.
            if (channel.ContainsUsage(Usage.GnLed.MicMute, ReportType.Output))
            {
                return Usage.GnLed.MicMute;
            }

            if (channel.ContainsUsage(Usage.GnLed.Mute, ReportType.Output))
            {
                return Usage.GnLed.Mute;
            }

            return null;
        }

        /// <inheritdoc />
        public void OffHook(bool isOffHook)
        {
            CheckHasDisconnected();
            CheckCallLockHeld("Calls can only be started and stopped when the call lock is held.");
            
            if (!hidChannel.ContainsUsage(Usage.GnLed.OffHook, ReportType.Output))
            {
                throw new FeatureNotSupportedException($"Device {device.Name} does not support any offHook functionality.");
            }

            hidChannel.Output(Usage.GnLed.OffHook, BoolToArray(isOffHook));
        }

        /// <inheritdoc />
        public void Ring(bool shouldRing)
        {
            CheckHasDisconnected();
            CheckCallLockHeld("The ringer state can only be modified when the call lock is held.");
            // Either lookup can return null, and each one that finds a descriptor is used below.
            var ledRingDescriptor = hidChannel.FindDescriptor(Usage.GnLed.Ring, ReportType.Output);
            var ringerDescriptor = hidChannel.FindDescriptor(Usage.GnTelephony.Ringer, ReportType.Output);
            
            // Ringing needs only one of the two ring usages; when both exist each is driven.
            if (ledRingDescriptor == null && ringerDescriptor == null)
            {
                throw new FeatureNotSupportedException($"Device {device.Name} does not support any ring functionality.");
            }

            // The telephony ringer is written before the LED ring; a device with only the ringer
            // gets one output.
            if (ringerDescriptor != null)
            {
                // The descriptor's own ItemUsage is written, not the usage constant that was
                // searched for.
                hidChannel.Output(ringerDescriptor.ItemUsage, BoolToArray(shouldRing));
            }

            if (ledRingDescriptor != null)
            {
                hidChannel.Output(ledRingDescriptor.ItemUsage, BoolToArray(shouldRing));
            }
        }

        /// <inheritdoc />
        public Task ReleaseCallLock()
        {
            CheckHasDisconnected();
            CheckCallLockHeld("Trying to release the call lock, but it is not held!");
            // This method is not async, so a failed guard throws directly to the caller instead of
            // returning a faulted task; lockHeld changes only when the lock's stream emits.
            return callLock.ReleaseCallLock();
        }

        /// <inheritdoc />
        public async Task<bool> TakeCallLock()
        {
            CheckHasDisconnected();
            // Taking the lock while it is held throws rather than returning false; false means the
            // device refused it.
            CheckCallLockNotHeld("Trying to take the call lock, but it is already held!");
            // Because this method is async, a failed guard surfaces as a faulted task, unlike
            // ReleaseCallLock.
            return await callLock.TryTakeCallLock();
        }
        
        /// <summary>
        /// Runs first in every public operation, so after a disconnect the lock and support errors
        /// are never reached.
        /// </summary>
        private void CheckHasDisconnected()
        {
            if (hasDisconnected)
            {
                throw new SdkUsageException("CallControl cannot be performed as the connection has disconnected.");
            }
        }

        /// <summary>
        /// Reads the BehaviorSubject's current value, which reflects the lock's most recent
        /// emission.
        /// </summary>
        private void CheckCallLockNotHeld(string error)
        {
            if (lockHeld.Value)
            {
                throw new SdkUsageException(error);
            }
        }
        
        /// <summary>
        /// Read without subscribing, so it reflects only emissions the mirror has already received.
        /// </summary>
        private void CheckCallLockHeld(string error)
        {
            if (!lockHeld.Value)
            {
                throw new SdkUsageException(error);
            }
        }

        /// <summary>
        /// HID outputs here are a single byte, 1 for on and 0 for off.
        /// </summary>
        private static byte[] BoolToArray(bool state)
        {
            // For example, true becomes the single byte 1 and false becomes 0.
            return new byte[] {(byte) (state ? 1 : 0)};
        }
    }
}
