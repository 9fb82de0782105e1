/*
 * Supplies two semantic versions: the SDK's own, read from the assembly's informational version
 * attribute, and the device connector's, taken from the first ready event. Both go through the
 * injected parser. A parse failure in either is logged as an InitException and reported as 0.0.0
 * rather than surfaced to callers.
 */
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using NuGet.Versioning;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.Versioning;

namespace Fenlario.NET.Sdk.Core
{
    internal class VersionProvider
    {
        private readonly ILogger logger;
        private readonly IVersionParser versionParser;
        private SemanticVersion? sdkVersion;

        internal VersionProvider(IObservable<EventReady> readyEvent, ILogger logger, IVersionParser versionParser)
        {
            this.logger = logger;
            this.versionParser = versionParser;
            // The pipeline is built once here, so every reader of DeviceConnectorVersion gets the
            // same observable instance.
            DeviceConnectorVersion = this.WaitForDeviceConnectorVersion(readyEvent);
        }

        /// <summary>
        /// Parsed lazily once and cached.
        /// </summary>
        public SemanticVersion SdkVersion => sdkVersion ??= GetSdkVersionOrDefault();

        public IObservable<SemanticVersion> DeviceConnectorVersion { get; }

        /// <summary>
        /// A version that fails to parse is logged and reported as 0.0.0 rather than thrown.
        /// </summary>
        private SemanticVersion GetSdkVersionOrDefault()
        {
            var version = GetAssemblyVersion();
            try
            {
                return versionParser.Parse(version);
            }
            catch (Exception e)
            {
                logger.WriteException(new InitException(e.Message));

                return new SemanticVersion(0, 0, 0);
            }
        }

        private static string GetAssemblyVersion()
        {
            return typeof(Api).Assembly
                .GetCustomAttributes<AssemblyInformationalVersionAttribute>().FirstOrDefault().InformationalVersion;
        }

        /// <summary>
        /// Uses the first ready event only; a bad version becomes 0.0.0 after logging.
        /// </summary>
        private IObservable<SemanticVersion> WaitForDeviceConnectorVersion(IObservable<EventReady> readyEvent)
        {
            return readyEvent
                .Take(1)
                .Select(e => versionParser.Parse(e.Version))
                .Catch<SemanticVersion, Exception>(ex =>
                {
                    this.logger.WriteException(new InitException(ex.Message));
                    // Observable.Return emits 0.0.0 and completes, taking the place of the failed
                    // sequence so subscribers still get one value.
                    return Observable.Return(new SemanticVersion(0, 0, 0));
                })
                .ShareReplayHot(1);
        }
    }
}
