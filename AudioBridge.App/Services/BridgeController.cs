/*
 * Ties device enumeration, configuration storage and a lazily created audio engine together behind
 * one controller. Device lists and matching come from the device service and the device matcher.
 * Start turns endpoint ids into opened devices, hands them to the engine, and writes the chosen
 * pair back through the config store. Most setters load the stored configuration, change a few
 * fields and save it straight back. Device events and engine status are re-raised with the
 * controller as sender, and most public members throw ObjectDisposedException once Dispose has
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AudioBridge.Core.Models;
using AudioBridge.Core.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AudioBridge.App.Services
{
    internal sealed class BridgeController : IDisposable
    {
        /// <summary>
        /// The controller owns this logger even when one is passed in, because Dispose disposes it.
        /// It is also handed to the config store, the device service and the engine as their log
        /// sink.
        /// </summary>
        private readonly FileLogger _logger;
        private readonly ConfigStore _configStore;
        private readonly DeviceService _deviceService;
        /// <summary>
        /// Stays null until EnsureEngine first runs and is set back to null by Dispose. While it is
        /// null, IsRunning reports false and CurrentFormat reports null.
        /// </summary>
        private AudioBridgeEngine? _engine;
        private bool _disposed;

        public BridgeController(FileLogger? logger = null)
        {
            _logger = logger ?? new FileLogger();
            _configStore = new ConfigStore(_logger.Log);
            _deviceService = new DeviceService(_logger);
            // Re-raises device-service events with this controller as sender, so subscribers never
            // see the inner service. DevicesChanged drops the original arguments and sends
            // EventArgs.Empty.
            _deviceService.DevicesChanged += (_, _) => DevicesChanged?.Invoke(this, EventArgs.Empty);
            _deviceService.DefaultDeviceChanged += (_, args) => DefaultDeviceChanged?.Invoke(this, args);
        }

        public event EventHandler<StatusEventArgs>? StatusChanged;
        public event EventHandler? DevicesChanged;
        public event EventHandler<DefaultDeviceChangedEventArgs>? DefaultDeviceChanged;

        /// <summary>
        /// Calls Load on every access instead of caching a copy, so each setter below works on the
        /// configuration as stored at that moment.
        /// </summary>
        public BridgeConfiguration Configuration
        {
            get
            {
                EnsureNotDisposed();
                return _configStore.Load();
            }
        }

        public IReadOnlyList<AudioDeviceInfo> GetRenderDevices()
        {
            EnsureNotDisposed();
            return _deviceService.GetRenderDevices();
        }

        public IReadOnlyList<AudioDeviceInfo> GetCaptureDevices()
        {
            EnsureNotDisposed();
            return _deviceService.GetCaptureDevices();
        }

        public bool IsRunning => _engine?.IsRunning ?? false;

        public WaveFormat? CurrentFormat => _engine?.CurrentFormat;

        public FileLogger Logger => _logger;

        public string ConfigPath => _configStore.Path;

        /// <summary>
        /// Convenience overload that matches against the current render device list.
        /// </summary>
        public (AudioDeviceInfo? Primary, AudioDeviceInfo? Secondary) MatchDevices(BridgeConfiguration config)
        {
            EnsureNotDisposed();
            ArgumentNullException.ThrowIfNull(config);
            var devices = GetRenderDevices();
            return MatchDevices(config, devices);
        }

        /// <summary>
        /// Primary is never taken from config.Primary: it is always the current default render
        /// device, or null when there is none. Secondary is matched from config.Secondary only
        /// among render devices other than that default, so the two slots never resolve to the same
        /// endpoint. Example: with default endpoint A and render devices A, B and C, only B and C
        /// are offered to the matcher.
        /// </summary>
        public (AudioDeviceInfo? Primary, AudioDeviceInfo? Secondary) MatchDevices(BridgeConfiguration config, IReadOnlyList<AudioDeviceInfo> devices)
        {
            EnsureNotDisposed();
            ArgumentNullException.ThrowIfNull(config);
            ArgumentNullException.ThrowIfNull(devices);
            // Only render endpoints are kept, because the list passed in may contain other flows.
            var renderDevices = devices
                .Where(d => d.Flow == DataFlow.Render)
                .ToList();
            var defaultRenderDevice = GetDefaultRenderDeviceInfo();
            var secondaryCandidates = renderDevices;
            if (defaultRenderDevice is not null)
            {
                secondaryCandidates = renderDevices
                    .Where(device => !string.Equals(device.EndpointId, defaultRenderDevice.EndpointId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            var secondary = DeviceMatcher.Match(config.Secondary, secondaryCandidates, _logger.Log);
            return (defaultRenderDevice, secondary);
        }

        /// <summary>
        /// Opens both headsets and any additional sources, starts the engine with them, and then
        /// records the pair as the preferred devices in the configuration.
        /// </summary>
        public void Start(AudioDeviceInfo primary, AudioDeviceInfo secondary, BridgeConfiguration config)
        {
            EnsureNotDisposed();
            ArgumentNullException.ThrowIfNull(primary);
            ArgumentNullException.ThrowIfNull(secondary);
            ArgumentNullException.ThrowIfNull(config);

            _logger.Log($"Requested start: primary={Describe(primary)}, secondary={Describe(secondary)}, micMonitor={config.MicMonitorEnabled}, micVol={config.MicMonitorVolumePercent}, secondaryVol={config.SecondaryVolumePercent}, mode={config.Mode}, additionalSources={config.AdditionalSources.Count}");

            // The engine is created or reused before any device is opened, so a failing engine
            // constructor leaves nothing to release.
            var engine = EnsureEngine();

            MMDevice? primaryDevice = null;
            MMDevice? secondaryDevice = null;
            IReadOnlyList<AdditionalSource> additionalSources = Array.Empty<AdditionalSource>();
            // committed tracks who owns the opened devices: until it is set, the finally block
            // disposes them, and once it is set they are left to the engine. It is set just before
            // engine.Start, so a throw from engine.Start does not release them here.
            var committed = false;
            try
            {
                primaryDevice = GetDevice(primary.EndpointId);
                secondaryDevice = GetDevice(secondary.EndpointId);
                // If this throws, additionalSources is still the empty array, and the sources
                // already opened were disposed inside ResolveAdditionalSources. The finally block
                // then releases only the two headset devices.
                additionalSources = ResolveAdditionalSources(config, primary.EndpointId, secondary.EndpointId);
                committed = true;
                engine.Start(
                    primaryDevice,
                    secondaryDevice,
                    new AudioDeviceIdentifier
                    {
                        EndpointId = primary.EndpointId,
                        ContainerId = primary.ContainerId,
                        InstanceId = primary.InstanceId,
                        FriendlyName = primary.FriendlyName,
                        VendorId = primary.VendorId,
                        ProductId = primary.ProductId
                    },
                    config.MicMonitorEnabled,
                    config.MicMonitorVolumePercent,
                    config.SecondaryVolumePercent,
                    config.Mode,
                    additionalSources);
            }
            finally
            {
                if (!committed)
                {
                    primaryDevice?.Dispose();
                    secondaryDevice?.Dispose();
                    foreach (var source in additionalSources)
                    {
                        source.Device.Dispose();
                    }
                }
            }

            // Runs only after the engine has started. Here true is passed as the second argument,
            // while SetSecondaryVolume below passes false.
            if (config.ApplySecondaryVolumeOnStart)
            {
                engine.SetSecondaryVolume(config.SecondaryVolumePercent, true);
            }

            // The devices actually used are written into the caller's config object, which is
            // changed in place, and then saved. A later MatchDevices therefore starts from this
            // pair.
            config.Primary = new AudioDeviceIdentifier
            {
                EndpointId = primary.EndpointId,
                ContainerId = primary.ContainerId,
                InstanceId = primary.InstanceId,
                FriendlyName = primary.FriendlyName,
                VendorId = primary.VendorId,
                ProductId = primary.ProductId
            };

            config.Secondary = new AudioDeviceIdentifier
            {
                EndpointId = secondary.EndpointId,
                ContainerId = secondary.ContainerId,
                InstanceId = secondary.InstanceId,
                FriendlyName = secondary.FriendlyName,
                VendorId = secondary.VendorId,
                ProductId = secondary.ProductId
            };

            _configStore.Save(config);
        }

        /// <summary>
        /// Opens each configured extra source as a render device and skips entries whose device or
        /// endpoint id is null or empty. An endpoint equal to the primary or secondary id, ignoring
        /// case, throws InvalidOperationException with a user-facing message, and so does an
        /// endpoint that cannot be found. Example: with three entries where the second is not
        /// found, the first is opened, then disposed by the catch before the exception is rethrown.
        /// </summary>
        private IReadOnlyList<AdditionalSource> ResolveAdditionalSources(BridgeConfiguration config, string primaryEndpointId, string secondaryEndpointId)
        {
            // An empty list returns a shared empty array and opens no device.
            if (config.AdditionalSources.Count == 0)
            {
                return Array.Empty<AdditionalSource>();
            }

            var resolved = new List<AdditionalSource>(config.AdditionalSources.Count);
            try
            {
                foreach (var entry in config.AdditionalSources)
                {
                    var identifier = entry?.Device;
                    if (identifier?.EndpointId is not { Length: > 0 } endpoint)
                    {
                        continue;
                    }

                    if (string.Equals(endpoint, primaryEndpointId, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(endpoint, secondaryEndpointId, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"Zusätzliche Quelle '{identifier.FriendlyName ?? endpoint}' darf nicht identisch zum Sprecher- oder Zuhörer-Headset sein.");
                    }

                    var device = _deviceService.GetDeviceById(endpoint, DataFlow.Render);
                    if (device is null)
                    {
                        throw new InvalidOperationException($"Zusätzliche Quelle '{identifier.FriendlyName ?? endpoint}' wurde nicht gefunden.");
                    }

                    resolved.Add(new AdditionalSource(device, entry!.VolumePercent));
                }

                return resolved;
            }
            catch
            {
                // Releases devices opened for earlier entries before rethrowing, because the
                // caller never receives the partial list.
                foreach (var source in resolved)
                {
                    source.Device.Dispose();
                }

                throw;
            }
        }

        /// <summary>
        /// Does nothing when no engine exists. The engine object is kept, so a later Start reuses
        /// it.
        /// </summary>
        public void Stop()
        {
            _engine?.Stop();
        }

        /// <summary>
        /// Opens the endpoint only for the length of the tone, and the using disposes it whether or
        /// not Play throws. Only COM, invalid-operation, access and argument exceptions become a
        /// false result with error set; other exceptions propagate.
        /// </summary>
        public bool TryPlayTestTone(AudioDeviceInfo device, out string? error)
        {
            EnsureNotDisposed();
            ArgumentNullException.ThrowIfNull(device);

            error = null;
            try
            {
                using var mmDevice = GetDevice(device.EndpointId);
                AudioTestTonePlayer.Play(mmDevice, _logger.Log);
                return true;
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
            {
                error = ex.Message;
                _logger.Log($"Test tone failed for {Describe(device)}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Applies the value to the engine at once when one exists, and otherwise only saves it. No
        /// range check is done here, so percent reaches the engine and the config exactly as given.
        /// </summary>
        public void SetSecondaryVolume(int percent, bool persistConfig = true)
        {
            EnsureNotDisposed();
            _logger.Log($"Updating secondary volume to {percent}%");
            _engine?.SetSecondaryVolume(percent, false);

            if (persistConfig)
            {
                var config = Configuration;
                config.SecondaryVolumePercent = percent;
                _configStore.Save(config);
            }
        }

        /// <summary>
        /// Follows the same pattern as SetSecondaryVolume: a live engine update when an engine
        /// exists, then an optional load, change and save.
        /// </summary>
        public void UpdateMicMonitorSettings(bool enabled, int micVolumePercent, bool persistConfig = true)
        {
            EnsureNotDisposed();
            _engine?.SetMicMonitor(enabled, micVolumePercent);

            if (persistConfig)
            {
                var config = Configuration;
                config.MicMonitorEnabled = enabled;
                config.MicMonitorVolumePercent = micVolumePercent;
                _configStore.Save(config);
            }
        }

        /// <summary>
        /// Saves the three settings without touching the engine, so a running bridge keeps its
        /// current values until it is restarted or updated separately.
        /// </summary>
        public void PersistAudioSettings(bool micMonitorEnabled, int micVolumePercent, int secondaryVolumePercent)
        {
            EnsureNotDisposed();
            var config = Configuration;
            config.MicMonitorEnabled = micMonitorEnabled;
            config.MicMonitorVolumePercent = micVolumePercent;
            config.SecondaryVolumePercent = secondaryVolumePercent;
            _configStore.Save(config);
        }

        public void PersistMode(BridgeMode mode)
        {
            EnsureNotDisposed();
            var config = Configuration;
            config.Mode = mode;
            _configStore.Save(config);
        }

        /// <summary>
        /// isMuted stays false when the method returns false, so callers must check the return
        /// value before trusting it.
        /// </summary>
        public bool TryGetMuteState(AudioDeviceInfo device, out bool isMuted)
        {
            EnsureNotDisposed();
            ArgumentNullException.ThrowIfNull(device);

            isMuted = false;
            try
            {
                // GetDevice looks the id up as a render endpoint. Any other id fails the lookup,
                // which throws InvalidOperationException and makes the method return false.
                using var mmDevice = GetDevice(device.EndpointId);
                isMuted = mmDevice.AudioEndpointVolume.Mute;
                return true;
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
            {
                _logger.Log("Failed to read mute state: " + ex.Message);
                return false;
            }
        }

        public bool TrySetMuteState(AudioDeviceInfo device, bool isMuted)
        {
            EnsureNotDisposed();
            ArgumentNullException.ThrowIfNull(device);

            try
            {
                using var mmDevice = GetDevice(device.EndpointId);
                mmDevice.AudioEndpointVolume.Mute = isMuted;
                _logger.Log($"Set mute state for {Describe(device)} to {isMuted}");
                return true;
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
            {
                _logger.Log("Failed to update mute state: " + ex.Message);
                return false;
            }
        }

        public bool IsDeviceActive(string endpointId)
        {
            EnsureNotDisposed();
            return _deviceService.IsDeviceActive(endpointId, DataFlow.Render);
        }

        public bool IsCaptureDeviceActive(string endpointId)
        {
            EnsureNotDisposed();
            return _deviceService.IsDeviceActive(endpointId, DataFlow.Capture);
        }

        public bool TrySetDefaultRenderDevice(string endpointId, out string? error)
        {
            EnsureNotDisposed();
            return _deviceService.TrySetDefaultRenderDevice(endpointId, out error);
        }

        /// <summary>
        /// Returns false only when the render default cannot be set or read back. Capture problems
        /// still return true with error set, so a non-null error on a true result means playback
        /// was switched and recording was left unchanged.
        /// </summary>
        public bool TryRestoreDefaultDevices(string renderEndpointId, string? captureEndpointId, out string? error)
        {
            EnsureNotDisposed();
            error = null;

            if (!_deviceService.TrySetDefaultRenderDevice(renderEndpointId, out var renderError))
            {
                error = renderError;
                return false;
            }

            // Reads the render endpoint again after switching, so capture matching works from its
            // current properties.
            var renderDevice = GetRenderDeviceInfo(renderEndpointId);
            if (renderDevice is null)
            {
                error = "Render device could not be resolved after reset.";
                return false;
            }

            // An explicit capture id is used as given. Otherwise a capture device is inferred from
            // the render device's identity and names.
            var captureDevice = !string.IsNullOrWhiteSpace(captureEndpointId)
                ? GetCaptureDeviceInfo(captureEndpointId!)
                : FindMatchingCaptureDevice(renderDevice);
            if (captureDevice is null)
            {
                error = "Playback was reset, but no matching recording device was found.";
                return true;
            }

            if (!_deviceService.TrySetDefaultCaptureDevice(captureDevice.EndpointId, out var captureError))
            {
                error = captureError is null
                    ? "Playback was reset, but recording device could not be updated."
                    : $"Playback was reset, but recording device could not be updated ({captureError}).";
                return true;
            }

            return true;
        }

        public void UpdateLabels(string? primaryLabel, string? secondaryLabel)
        {
            EnsureNotDisposed();
            var config = Configuration;
            config.PrimaryLabel = primaryLabel;
            config.SecondaryLabel = secondaryLabel;
            _configStore.Save(config);
        }

        /// <summary>
        /// Replaces only one slot: true writes Primary and false writes Secondary.
        /// </summary>
        public void SetPreferredDevice(AudioDeviceIdentifier identifier, bool primary)
        {
            EnsureNotDisposed();
            ArgumentNullException.ThrowIfNull(identifier);

            var config = Configuration;
            if (primary)
            {
                config.Primary = identifier;
            }
            else
            {
                config.Secondary = identifier;
            }

            _configStore.Save(config);
        }

        /// <summary>
        /// Writes the loaded configuration through the store before copying the file at ConfigPath,
        /// and overwrites any file already at targetPath.
        /// </summary>
        public string ExportConfig(string targetPath)
        {
            EnsureNotDisposed();
            var config = Configuration;
            _configStore.Save(config);
            File.Copy(_configStore.Path, targetPath, overwrite: true);
            return targetPath;
        }

        /// <summary>
        /// Copies the file text verbatim without parsing it, and the next Configuration access
        /// loads it. A missing source throws FileNotFoundException before the store file is
        /// touched.
        /// </summary>
        public void ImportConfig(string sourcePath)
        {
            EnsureNotDisposed();
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException(sourcePath);
            }

            try
            {
                var content = File.ReadAllText(sourcePath);
                File.WriteAllText(_configStore.Path, content);
                _logger.Log($"Imported configuration from {sourcePath}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                _logger.Log($"Failed to import configuration: {ex}");
                throw;
            }
        }

        /// <summary>
        /// A second call returns at once. The engine and device service are disposed before the
        /// logger they were given, so the logger is still open while they shut down. The logger is
        /// disposed even when it was supplied to the constructor.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            _engine?.Dispose();
            _engine = null;
            _deviceService.Dispose();
            _logger.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Throws ArgumentException for a blank id and InvalidOperationException when no render
        /// endpoint has that id. The returned MMDevice belongs to the caller, who must dispose it.
        /// </summary>
        private MMDevice GetDevice(string endpointId)
        {
            if (string.IsNullOrWhiteSpace(endpointId))
            {
                throw new ArgumentException("Endpoint id must be provided", nameof(endpointId));
            }

            var device = _deviceService.GetDeviceById(endpointId, DataFlow.Render);
            if (device is null)
            {
                throw new InvalidOperationException($"Device {endpointId} not found");
            }

            return device;
        }

        /// <summary>
        /// Builds a one-line log description from the display name and every identifying field of
        /// the device info.
        /// </summary>
        private static string Describe(AudioDeviceInfo device)
        {
            return $"{DeviceDisplayNameHelper.GetDisplayName(device)} (endpoint={device.EndpointId}, container={device.ContainerId}, instance={device.InstanceId}, vendor={device.VendorId}, product={device.ProductId})";
        }

        public AudioDeviceInfo? GetDefaultRenderDeviceInfo()
        {
            EnsureNotDisposed();
            return _deviceService.GetDefaultRenderDeviceInfo();
        }

        /// <summary>
        /// The MMDevice is disposed on return, and only the info object built from it is returned.
        /// A blank id or an unknown endpoint yields null instead of throwing.
        /// </summary>
        public AudioDeviceInfo? GetRenderDeviceInfo(string? endpointId)
        {
            EnsureNotDisposed();
            if (string.IsNullOrWhiteSpace(endpointId))
            {
                return null;
            }

            using var device = _deviceService.GetDeviceById(endpointId, DataFlow.Render);
            return device is null ? null : _deviceService.CreateInfo(device);
        }

        public AudioDeviceInfo? GetCaptureDeviceInfo(string? endpointId)
        {
            EnsureNotDisposed();
            if (string.IsNullOrWhiteSpace(endpointId))
            {
                return null;
            }

            using var device = _deviceService.GetDeviceById(endpointId, DataFlow.Capture);
            return device is null ? null : _deviceService.CreateInfo(device);
        }

        /// <summary>
        /// Tries the shared matcher first, comparing the render device's identity against capture
        /// devices. If that finds nothing, it falls back to name hints: a capture device qualifies
        /// when any of its hints equals one of the render device's hints, ignoring case. A single
        /// qualifier is returned directly, among several the first one marked default wins, and
        /// otherwise null is returned.
        /// </summary>
        private AudioDeviceInfo? FindMatchingCaptureDevice(AudioDeviceInfo renderDevice)
        {
            var captureDevices = GetCaptureDevices();
            var matched = DeviceMatcher.Match(
                new AudioDeviceIdentifier
                {
                    EndpointId = renderDevice.EndpointId,
                    ContainerId = renderDevice.ContainerId,
                    InstanceId = renderDevice.InstanceId,
                    FriendlyName = renderDevice.FriendlyName,
                    VendorId = renderDevice.VendorId,
                    ProductId = renderDevice.ProductId
                },
                captureDevices,
                _logger.Log);

            if (matched is not null)
            {
                return matched;
            }

            var renderHints = GetAssociationHints(renderDevice);
            // Example: render 'Speakers (USB Headset)' yields the hints 'USB Headset' and
            // 'Speakers', and capture 'Microphone (USB Headset)' yields 'USB Headset' and
            // 'Microphone'. The shared 'USB Headset' makes that capture device a candidate.
            var heuristicCandidates = captureDevices
                .Where(device => GetAssociationHints(device).Any(hint => renderHints.Contains(hint, StringComparer.OrdinalIgnoreCase)))
                .ToList();

            if (heuristicCandidates.Count == 1)
            {
                return heuristicCandidates[0];
            }

            if (heuristicCandidates.Count > 1)
            {
                var defaultHeuristicMatch = heuristicCandidates.FirstOrDefault(device => device.IsDefault);
                if (defaultHeuristicMatch is not null)
                {
                    return defaultHeuristicMatch;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects up to four distinct trimmed names: the text inside the last parentheses, the
        /// preferred and alternate names, and the name before the first parenthesis. Blank values
        /// are skipped.
        /// </summary>
        private static HashSet<string> GetAssociationHints(AudioDeviceInfo device)
        {
            var hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddAssociationHint(hints, ExtractParentheticalHint(device.FriendlyName));
            AddAssociationHint(hints, device.PreferredFriendlyName);
            AddAssociationHint(hints, device.AlternateFriendlyName);
            AddAssociationHint(hints, NormalizeFriendlyName(device.FriendlyName));

            return hints;
        }

        private static string NormalizeFriendlyName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            // A '(' at index 0 leaves nothing before it, so the whole trimmed name is kept.
            // Example: 'Headset (USB)' becomes 'Headset', while '(USB) Headset' stays '(USB)
            // Headset'.
            var trimIndex = name.IndexOf('(', StringComparison.Ordinal);
            if (trimIndex <= 0)
            {
                return name.Trim();
            }

            return name[..trimIndex].Trim();
        }

        private static string? ExtractParentheticalHint(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Example: 'Speakers (USB Audio)' yields 'USB Audio'. Returns null when either bracket
            // is missing or the last ')' does not come after the last '('.
            var open = value.LastIndexOf('(');
            var close = value.LastIndexOf(')');
            if (open < 0 || close <= open)
            {
                return null;
            }

            return value[(open + 1)..close].Trim();
        }

        private static void AddAssociationHint(ISet<string> hints, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                hints.Add(value.Trim());
            }
        }
        private void EnsureNotDisposed()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }
        /// <summary>
        /// Creates the engine once and reuses it afterwards. The Status subscription is attached
        /// only when the engine is created, so it is never added twice.
        /// </summary>
        private AudioBridgeEngine EnsureEngine()
        {
            if (_engine is not null)
            {
                return _engine;
            }

            _engine = new AudioBridgeEngine(_logger);
            _engine.Status += (_, s) => StatusChanged?.Invoke(this, s);
            return _engine;
        }
        /// <summary>
        /// Creates the engine ahead of Start, so construction failures of the listed kinds come
        /// back as a message instead of an exception. Other exceptions propagate.
        /// </summary>
        public bool TryWarmupEngine(out string? errorMessage)
        {
            errorMessage = null;

            try
            {
                EnsureEngine();
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or IOException or UnauthorizedAccessException)
            {
                errorMessage = ex.Message;
                _logger.Log($"Engine warmup failed: {ex}");
                return false;
            }
        }
    }
}
