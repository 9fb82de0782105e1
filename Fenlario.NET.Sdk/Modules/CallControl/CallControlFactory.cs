/*
 * Builds ICallControl objects for devices. The constructor takes the logger and transport from the
 * core API and creates one softphone and one Fenlario Direct detector, which every instance it
 * creates shares. CreateCallControl checks support and picks the best connection through the
 * searcher. It wraps that connection in a device call lock and sets the default telephony feature
 * over HID and GNP when Fenlario Direct is not installed, then hands the pieces to CallControl.
 */
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.Comm.Hid;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.Modules.CallControl.CallLock;
using Fenlario.NET.Sdk.Modules.CallControl.DeviceInit;

namespace Fenlario.NET.Sdk.Modules.CallControl
{
    /// <inheritdoc />
    public class CallControlFactory : ICallControlFactory
    {
        private readonly ITransport transport;
        private readonly Softphone softphone;
        private readonly ILogger logger;
        private readonly FenlarioDirectDetector fenlarioDirectDetector;
        private readonly CallControlConnectionSearcher callControlConnectionSearcher;

        /// <summary>
        /// Casts coreApi to IApiInternal, so an IApi that is not also IApiInternal fails here with
        /// an InvalidCastException.
        /// </summary>
        public CallControlFactory(IApi coreApi)
        {
            logger = ((IApiInternal)coreApi).Logger;
            transport = ((IApiInternal)coreApi).Transport;
            fenlarioDirectDetector = new FenlarioDirectDetector(coreApi);
            softphone = new Softphone(transport, fenlarioDirectDetector, logger);
            // The softphone info is set once per factory from the core configuration, before any
            // call control is created.
            softphone.SetSharedSoftphoneInfo(coreApi.Config);
            callControlConnectionSearcher = new CallControlConnectionSearcher();
        }

        /// <summary>
        ///     Creates a new ICallControl instance for the device.
        /// </summary>
        /// <param name="device">A device having call-control functionalities.</param>
        /// <exception cref="FeatureNotSupportedException"></exception>
        /// <returns></returns>
        public async Task<ICallControl> CreateCallControl(IDevice device)
        {
            logger.Write($"Creating ICallControl for {device.Name}", LogLevel.Info, StackLayer.NetLib);
            // The device's connections can change between this check and the search below, so
            // that search can still find none.
            if (!SupportsCallControl(device))
            {
                throw new FeatureNotSupportedException($"Device {device.Name} does not support call control");
            }

            var isFenlarioDirectInstalled = await fenlarioDirectDetector.IsFenlarioDirectInstalled();
            // The search is repeated rather than reused from SupportsCallControl, and a null
            // result gets the same exception as the earlier check.
            var connectionToUse = callControlConnectionSearcher.FindBestCallControlConnection(device)
                ?? throw new FeatureNotSupportedException($"Device {device.Name} does not support call control");
            var channelCallLock = new ConnectionCallLock(transport);
            // The device lock wraps a connection-level lock on the shared transport and is tied to
            // the chosen connection.
            var deviceCallLock = new DeviceCallLock(channelCallLock, device, connectionToUse, logger);

            var hidDevice = connectionToUse.GetChannel<IHidIOChannel>();
            // The telephony default is set only without Fenlario Direct, using the HID channel of
            // the chosen connection and the device's default GNP channel.
            if (!isFenlarioDirectInstalled)
            {
                var gnpChannel = device.GetDefaultGnpChannel();
                await TelephonyUsagePageSelector.SetDefaultTelephonyFeature(hidDevice, gnpChannel);
            }

            return new CallControl(device, connectionToUse, hidDevice, deviceCallLock, softphone.SoftphoneInFocus, logger);
        }

        /// <summary>
        ///     Determines whether a device supports call control functionalities.
        /// </summary>
        /// <param name="device">An instance of IDevice</param>
        /// <returns>true if device supports call control, else false</returns>
        public bool SupportsCallControl(IDevice device)
        {
            logger.Write($"Checking if {device.Name} has call control functionalities.", LogLevel.Info, StackLayer.NetLib);

            // Support means the searcher returns a connection; as a side effect the device's
            // connection list is reordered by priority.
            var connection = callControlConnectionSearcher.FindBestCallControlConnection(device);
            return connection != null;
        }
    }
}
