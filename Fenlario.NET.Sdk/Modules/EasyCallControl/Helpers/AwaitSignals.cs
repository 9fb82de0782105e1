/*
 * Waits for the device to echo an expected sequence of signals, in order. While it waits, the call
 * state is told to ignore those signals. The returned observable emits once per matched signal. If
 * no next match arrives within one second, or any error occurs, it logs and emits a single
 * recovery value instead of failing. When the sequence ends in any way, the ignore list in the
 * call state is cleared.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Modules.CallControl.Signals;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl.Helpers
{
    /// <summary>
    /// AwaitSignals ensures that a set of signals has been received
    /// within a given timeout window.
    /// </summary>
    internal class AwaitSignals
    {
        private IObservable<ICallControlSignal> deviceSignals;
        private ICallState callState;
        private Core.Types.ILogger logger;

        public AwaitSignals(
            IObservable<ICallControlSignal> deviceSignals,
            ICallState callState,
            Core.Types.ILogger logger
        )
        {
            this.deviceSignals = deviceSignals;
            this.callState = callState;
            this.logger = logger;
        }

        /// <summary>
        /// Creates an observable that resolves when all the signals within the list has been received
        /// within a 1s timeframe.
        /// </summary>
        /// <param name="signalList">The list of signals required not to timeout</param>
        /// <returns>The observable to listen to</returns>
        public IObservable<Unit> Listen(
            (SignalType Type, bool State)[] signalList
        )
        {
            // An empty list completes immediately and leaves IgnoreSignals untouched.
            if (signalList.Length == 0)
            {
                return Observable.Return(Unit.Default);
            }

            // The expected signals are stored as IgnoreSignals before listening starts.
            callState.TransitionTo(state => state with { IgnoreSignals = signalList });
            // The position in signalList, shared by every subscription to the returned observable.
            // Signals must match in list order; any non-matching signal is skipped without moving
            // it.
            var signalListIndex = 0;

            // Example: for [(HookSwitch, true), (PhoneMute, false)], an early PhoneMute is
            // dropped, HookSwitch true moves the index to 1, and then PhoneMute false matches.
            // Take(2) then completes before the index can run past the array. Timeout applies to
            // each gap: the first match and every following one must arrive within 1000 ms of the
            // previous event.
            return deviceSignals
                .SelectMany(signal =>
                {
                    var expectedSignalType = signalList[signalListIndex].Type;
                    var expectedState = signalList[signalListIndex].State;

                    if (signal.Type == expectedSignalType && signal.Value == expectedState)
                    {
                        logger.Write(
                            $"Resolve awaited signal: {expectedSignalType} [{expectedState}]",
                            LogLevel.Info,
                            StackLayer.NetLib
                        );
                        signalListIndex++;

                        return Observable.Return(Unit.Default);
                    }

                    return Observable.Empty<Unit>();
                })
                .Take(signalList.Length)
                .Timeout(TimeSpan.FromMilliseconds(1000))
                .Catch((Exception _) =>
                {
                    // The log lists every entry of signalList with its index, for example
                    // "(HookSwitch, True): 0".
                    var message = string.Join(
                        ", ",
                        signalList.Select(
                            (signal, index) =>
                                $"{signal}: {index}"
                        )
                        .ToArray()
                    );

                    logger.Write(
                        "Missing signals for " + message + ". State recovered.",
                        LogLevel.Info,
                        StackLayer.NetLib
                    );
                    // The caller gets a value even on timeout, after any values already emitted.
                    // Finally then clears the ignored signals.
                    return Observable.Return(Unit.Default);
                })
                .Finally(callState.ClearIgnoredSignals);
        }
    }
}
