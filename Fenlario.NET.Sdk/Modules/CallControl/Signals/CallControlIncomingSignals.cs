using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Fenlario.NET.Sdk.Comm.Hid;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using UsagePage = Fenlario.NET.Sdk.Comm.Hid.UsagePage;
using ReportType = Fenlario.NET.Sdk.Comm.ReportType;

namespace Fenlario.NET.Sdk.Modules.CallControl.Signals
{
    internal class CallControlIncomingSignals
    {
        private readonly IHidIOChannel hidChannel;
        private readonly IObservable<bool> isSoftphoneInFocus;
        private readonly BehaviorSubject<bool> lockHeld;
        private readonly ILogger logger;

        public CallControlIncomingSignals(IHidIOChannel channel, IObservable<bool> isSoftphoneInFocus, BehaviorSubject<bool> lockHeld, ILogger logger)
        {
            this.hidChannel = channel;
            this.isSoftphoneInFocus = isSoftphoneInFocus;
            this.lockHeld = lockHeld;
            this.logger = logger;
        }

        public IObservable<ICallControlSignal> Setup() =>
           Filter()
               .ShareHot();

        private IObservable<ICallControlSignal> Filter()
        {
            // Only telephony-page reports carrying exactly one data byte pass, since the signal
            // value is read from Data[0].
            var cc = hidChannel.InputReports
                    .Where(report => report.Usage.UsagePage == UsagePage.GnTelephony 
                    && report.Data.Length == 1)
                .SelectMany(report =>
                {
                    var hidUsage=hidChannel.FindDescriptor(report.Usage,ReportType.Input);
                    return Observable.Return((report, hidUsage.HidValueType));
                })
                .Share();
            
            // Valid signals: LED feedback can still be triggered from Fenlario Direct even when
            // telephony usage page is disabled or call control is disabled. Only a subset of 
            // signals should be checked for validity (i.e. all signals that needs a response
            // on the custom 0xb0 feature report). The rest of the signals should never be ignored
            Usage[] validWhenInFocus = {
                Usage.GnTelephony.HookSwitch,
                Usage.GnTelephony.Redial
            };
            // Hook switch and redial pass only while the softphone is in focus and no lock is
            // held.
            var ccInFocus = cc
            .TakeWhileObservable(isSoftphoneInFocus)
                .Where(report =>validWhenInFocus.Contains(report.Item1.Usage) && !lockHeld.Value);

            // While the lock is held, every telephony signal passes regardless of focus, so
            // unlocking can always be driven by the device. Signals outside the checked subset
            // always pass.
            var ccUnlockOnly = cc
                .Where(report => lockHeld.Value || !validWhenInFocus.Contains(report.Item1.Usage));

            // Any nonzero data byte counts as true.
            var signals =ccInFocus.Merge(ccUnlockOnly)
                    .Select(
                        report => new CallControlSignal(report.Item1.Usage.Id, report.Item1.Data[0] > 0,report.Item2));

            // An error ends the signal stream quietly after logging; no further signals arrive on
            // this subscription.
            return signals.Catch<ICallControlSignal, Exception>(ex =>
            {
                logger.WriteException(ex);
                return Observable.Empty<ICallControlSignal>();
            });
        }
    }
}
