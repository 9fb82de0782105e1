/*
 * On every power resume notification, sends an attach event marked as coming from the PC to each
 * connected dongle that offers a default GNP channel. The subscription starts in the constructor
 * and ends on Dispose.
 */
using Fenlario.NET.Sdk.ConnectionDetection;
using Fenlario.NET.Sdk.ConnectionDetection.Gnp;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Linq;
using System.Reactive;

namespace Fenlario.NET.Sdk.Core
{
    internal sealed class PowerResumeEventHandler : IBackgroundService, IDisposable
    {
        private readonly IDisposable powerModeResumeSubscription;
        private readonly IObservableCollection<IDevice> deviceObservables;

        public PowerResumeEventHandler(IObservableCollection<IDevice> deviceObservables, IPowerModeChangeDetector powerChangeDetector)
        {
            this.deviceObservables = deviceObservables;
            this.powerModeResumeSubscription = powerChangeDetector.WhenIsResumed
                .Subscribe(x =>
                {
                    EmitAttachEventOnPowerModeResume();
                });
        }

        private void EmitAttachEventOnPowerModeResume()
        {
            // The device list is read afresh on each resume, so devices connected after
            // construction are included.
            foreach (var device in deviceObservables.GetValue().Where(x => x.IsConnected && x.IsDongle()))
            {
                // Dongles without a default GNP channel are skipped without error.
                if (device.TryGetChannel<IDefaultGnpChannel>(out var channel))
                {
                    channel.SendEvent(GnProtocol.DeviceSubcommand.AttachEvent, AttachEvent.FromPc);
                }
            }
        }

        public void Dispose()
        {
            powerModeResumeSubscription.Dispose();
        }
    }
}
