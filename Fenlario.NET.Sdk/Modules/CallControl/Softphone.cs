/*
 * Tracks whether the softphone is in focus and registers this application's identity with the
 * device connector. SoftphoneInFocus waits for the first installation confirmation. It then emits
 * the negation of that confirmation, followed by InFocus from each EventSoftphoneInFocus event.
 * SetSharedSoftphoneInfo derives an app id and name from the config and writes them as an action
 * on the transport.
 */
using System;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Modules.CallControl
{
    internal class Softphone
    {
        private readonly ITransport transport;
        private readonly ILogger logger;
        public IObservable<bool> SoftphoneInFocus { get; }
        public Softphone(ITransport transport, IFenlarioDirectDetector fenlarioDirectDetector, ILogger logger)
        {
            this.transport = transport;
            this.logger = logger;
            // Without Fenlario Direct installed, the stream starts true. With it installed, the
            // stream starts false until a focus event arrives.
            SoftphoneInFocus = fenlarioDirectDetector.FenlarioDirectInstallationConfirmation
                .Take(1)
                .SelectMany(isInstalled =>
                    this.transport.DeviceConnectorEvents.OfType<EventSoftphoneInFocus>()
                        .Select(e => e.InFocus)
                        .StartWith(!isInstalled)).ShareReplayHot();
        }

        /// <summary>
        /// Set common info so this application match the rest of the Softphone registered applications to this device 
        /// </summary>
        public void SetSharedSoftphoneInfo(Config config = null)
        {
            // A null config counts as a missing PartnerKey, so calling with no argument only logs
            // a warning.
            if (config?.PartnerKey == null)
            {
                logger.Write("Unable to register with Fenlario Direct: PartnerKey missing in Config.", LogLevel.Warning);
                return;
            }
            if (config?.AppId == null)
            {
                logger.Write("Unable to register with Fenlario Direct: AppId missing in Config.", LogLevel.Warning);
                return;
            }

            var seed = config.PartnerKey + config.AppId;
            // The id is derived from PartnerKey joined directly with AppId under the ISO OID
            // namespace.
            var appGuid = GuidUtility.Create(GuidUtility.IsoOidNamespace, seed);
            var appName = string.IsNullOrEmpty(config.AppName) ? config.AppId : config.AppName;
            if (string.IsNullOrEmpty(config.AppName))
            {
                logger.Write("AppName missing in Config. Falling back to use AppId as AppName.", LogLevel.Warning);
            }

            var action = new ActionSetSoftphoneInfo(appGuid.ToString(), appName);
            transport.WriteAction(action);
        }
    }
}
