/*
 * Builds the whole SDK object graph and returns it as an API object. Settings come from two
 * places, the Config passed in code and an SDK configuration read from disk, and each helper
 * decides which one wins. A transport is created from a device connector factory, optionally
 * wrapped for logging, and shared with the power-mode detector, the device detector chain and the
 * API. InitSdk starts the API; InitManualSdk leaves starting to the caller.
 */
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.Configuration;
using Fenlario.NET.Sdk.Configuration.ConfigFile;
using Fenlario.NET.Sdk.ConnectionDetection;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.DeviceConnection;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.Logging;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Reflection;

namespace Fenlario.NET.Sdk.Core
{
    public static class Init
    {
        public static IApi InitSdk(Config? config = null)
        {
            var api = InitManualSdk(config);
            api.Start();

            return api;
        }

        public static IManualApi InitManualSdk(Config? config = null)
        {
            // Verbose logging is used only when DebugLogging is explicitly true; a null config or
            // false gives Info.
            var level = config?.DebugLogging == true ? LogLevel.Verbose : LogLevel.Info;
            var logger = ApiLogger.Create(level);
            logger.Write($"{typeof(Init).Assembly.GetName().Name} is initializing...", LogLevel.Info);

            var fileSystem = new FileSystem();
            var configurationService = new ConfigurationService(logger, fileSystem);
            var sdkConfiguration = configurationService.ReadConfiguration();

            var featureSwitchBoard = new DeviceConnectorFeatureSwitchBoard();

            var deviceConnectorFactory = CreateDeviceConnectorFactory(config, sdkConfiguration);

            var unsafeTransport = new Transport(logger, deviceConnectorFactory);

            // Either source can switch transport logging on, and neither can switch it off when
            // the other enables it.
            bool transportLogging = config?.TransportLogging.Enabled == true || sdkConfiguration.TransportLogging.Enabled;
            ITransport transport = unsafeTransport;
            if (transportLogging)
            {
                // The code config's path wins; a null path there falls back to the file
                // configuration's path.
                var logPath = config?.TransportLogging.LogPath ?? sdkConfiguration.TransportLogging.LogPath;
                transport = new LoggingTransport(logPath, unsafeTransport, logger, fileSystem);
            }

            // This one detector instance is shared by the connection factory and the resume
            // handler, so both see the same power events.
            var powerChangeDetector = new PowerModeChangeDetector(transport);
            var deviceDetector = CreateDeviceDetector(sdkConfiguration, transport, logger, powerChangeDetector, featureSwitchBoard);

            var configValidator = new ConfigValidator(logger);
            configValidator.Validate(config);

            // The device detector serves as the device collection that the resume handler scans
            // after each resume.
            var powerResumeEventHandler = new PowerResumeEventHandler(deviceDetector, powerChangeDetector);
            var backgroundServices = new IBackgroundService[]{powerResumeEventHandler};
            
            var api = new Api(deviceDetector, transport, backgroundServices, logger, featureSwitchBoard, config);

            // Disposes the API when the process exits; any exception is swallowed so shutdown is
            // not interrupted.
            AppDomain.CurrentDomain.ProcessExit += (s,e)=>{
                try{
                    api.Dispose();
                }catch(Exception){}
            };

            return api;
        }

        private static IDeviceConnectorFactory CreateDeviceConnectorFactory(Config? config, SdkConfiguration sdkConfiguration)
        {
            // An explicitly supplied connector instance takes precedence over any path-based
            // lookup.
            if (config?.DeviceDiscovery.DeviceConnector != null)
            {
                return new DeviceConnectorInstanceFactory(config.DeviceDiscovery.DeviceConnector);
            }

            var locator = CreateDeviceConnectorLocator(config?.DeviceDiscovery, sdkConfiguration.DeviceConnector);
            return new DeviceConnectorFactory(locator, config?.DeviceDiscovery ?? new DeviceDiscoveryConfiguration());
        }

        /// <summary>
        /// Path priority: the file configuration's path, then the code config's DeviceConnectorPath
        /// with its arguments, then the operating-system locator.
        /// </summary>
        private static IDeviceConnectorLocator CreateDeviceConnectorLocator(DeviceDiscoveryConfiguration? deviceDiscovery, DeviceConnectorConfiguration config)
        {
            if (!string.IsNullOrWhiteSpace(config.Path))
            {
                return new SpecificDeviceConnectorLocator(config);
            }

            var path = deviceDiscovery?.DeviceConnectorPath;
            if (!string.IsNullOrWhiteSpace(path))
            {
                return new SpecificDeviceConnectorLocator(new DeviceConnectorConfiguration { 
                    Path = path!,
                    Arguments = deviceDiscovery!.DeviceConnectorArguments
                });
            }
            return new OsDeviceConnectorLocator();
        }

        private static DeviceDetector CreateDeviceDetector(SdkConfiguration sdkConfiguration, ITransport transport, ILogger logger, IPowerModeChangeDetector powerChangeDetector, IDeviceConnectorFeatureSwitchBoard featureSwitchBoard)
        {
            // The address probe, serial number reader and connection factory are each created once
            // and shared by root and child detection.
            var addressProbe = new GnpAddressProbe();
            var channelFactory = new GnpChannelFactory(sdkConfiguration.Gnp, transport, featureSwitchBoard);
            var connectionFactory = new ConnectionFactory(logger, transport, channelFactory, powerChangeDetector, addressProbe);
            var serialNumberReader = new SerialNumberReader();
            var connectionDetector = new RootConnectionDetector(transport, logger, connectionFactory, addressProbe, NoReplyRetryStrategy.Default, serialNumberReader);
            // Child connection events retry after an IllegalAddr nack, while root detection uses
            // the default retry strategy.
            var connectionEventFactory = new ConnectionEventFactory(logger, serialNumberReader, NoReplyRetryStrategy.RetryAfter(NackSubcommand.IllegalAddr));
            var childDetectFactory = new ChildConnectionDetectorFactory(logger, connectionEventFactory, connectionFactory);
            var detector = new ConnectionDetector(connectionDetector, childDetectFactory);
            return new DeviceDetector(detector, logger);
        }
    }
}
