/*
 * Bridges audio between Windows endpoints through WASAPI. A loopback of the primary output device
 * is mixed with optional extra loopbacks and an optional microphone, converted to the secondary
 * device's mix format and played there; in two-way mode the secondary device's loopback is also
 * played back on the primary device. Start builds every capture, buffer, converter and player,
 * starts the captures before the players, and leaves all teardown to Stop, which also runs on a
 * start failure, on a forward playback stop and from Dispose. Capture callbacks push bytes into
 * buffers that the render threads pull through converters, volume stages and the mixer.
 * TickCount64 deadlines shared through Volatile gate the two loopbacks, and Interlocked flags
 * serialize Stop and turn a stream stop during startup into a Start failure.
 */
using System.Runtime.InteropServices;
using AudioBridge.Core.Models;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioBridge.Core.Services;

public sealed class AudioBridgeEngine : IDisposable
{
    /// <summary>
    /// Each BufferedWaveProvider holds at most this much audio; with DiscardOnBufferOverflow set,
    /// samples arriving while a buffer is full are dropped rather than raising an error.
    /// </summary>
    private static readonly TimeSpan BufferDuration = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Property keys read through GetStringProperty when a device identity is built for microphone
    /// matching; the key values are used as given.
    /// </summary>
    private static readonly PropertyKey ContainerIdKey = new(new Guid("B3F8FA53-0004-438E-9003-51A46E139BFC"), 3);
    private static readonly PropertyKey InstanceIdKey = new(new Guid("78C34FC8-104A-4ACA-9EA4-524D52996E57"), 256);
    /// <summary>
    /// Passed as the latency in milliseconds to both WasapiOut players, which run in shared mode
    /// with event-driven callbacks.
    /// </summary>
    private const int PlaybackLatencyMs = 60;
    // Longer than the 250 ms buffer plus the playback latency, so the last audio one path passed
    // has left the other device before that device's loopback is passed on again.
    private const int EchoHoldMs = 400;
    // About -60 dBFS: quieter audio does not count as audible for the two-way gate.
    private const double EchoGatePeak = 0.001;
    /// <summary>
    /// Receives every lifecycle message, including failures that SafeExecute and the cleanup catch
    /// blocks swallow.
    /// </summary>
    private readonly FileLogger _logger;

    /// <summary>
    /// Forward path: the loopback of the primary device feeds _loopbackBuffer, which the mixer
    /// reads and _playback renders on the secondary device.
    /// </summary>
    private WasapiLoopbackCapture? _loopback;
    private WasapiCapture? _micCapture;
    private WasapiOut? _playback;
    private BufferedWaveProvider? _loopbackBuffer;
    private BufferedWaveProvider? _micBuffer;
    /// <summary>
    /// Final forward gain stage; SetSecondaryVolume changes it while playing, and its format
    /// becomes CurrentFormat.
    /// </summary>
    private VolumeSampleProvider? _secondaryVolumeProvider;
    private VolumeSampleProvider? _micVolumeProvider;
    /// <summary>
    /// Kept as a field so the mic chain can be added to and removed from the running mix after
    /// Start.
    /// </summary>
    private MixingSampleProvider? _mixer;
    /// <summary>
    /// Devices passed to Start are owned by the engine from then on: Stop disposes them and clears
    /// these fields.
    /// </summary>
    private MMDevice? _primaryDevice;
    private AudioDeviceIdentifier? _primaryIdentity;
    /// <summary>
    /// IEEE float format at the secondary device's mix rate and channel count; every forward mixer
    /// input, including a mic added later, is converted to it.
    /// </summary>
    private WaveFormat? _targetFormat;
    private bool _disposed;
    /// <summary>
    /// Set to 1 only while Stop runs; Interlocked.Exchange makes a second concurrent or nested Stop
    /// return at once.
    /// </summary>
    private int _isStopping;
    /// <summary>
    /// Non-zero while Start builds and starts the graph, so PlaybackOnPlaybackStopped records a
    /// failure instead of calling Stop mid-build.
    /// </summary>
    private int _isStartingPipeline;
    /// <summary>
    /// First exception reported by a playback stop during startup; Start rethrows it wrapped once
    /// the graph has started.
    /// </summary>
    private Exception? _startFailure;

    private MMDevice? _secondaryDevice;          // Track for proper disposal
    private MMDevice? _micDevice;                // Track mic device separately
    /// <summary>
    /// Highest mic peak since the last activity log, stored in thousandths so it fits a long that
    /// Interlocked can update.
    /// </summary>
    private long _micPeakSinceLastLog;
    private int _micCallbacksSinceLastLog;
    private int _micBytesSinceLastLog;
    /// <summary>
    /// Starts at MinValue so the first callback after construction always logs; StartMicChain
    /// resets it to the start time.
    /// </summary>
    private DateTimeOffset _lastMicActivityLogUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Reverse path, only built in two-way mode: the loopback of the secondary device is played on
    /// the primary device.
    /// </summary>
    private WasapiLoopbackCapture? _reverseLoopback;
    private BufferedWaveProvider? _reverseLoopbackBuffer;
    private WasapiOut? _reversePlayback;
    private VolumeSampleProvider? _reverseVolumeProvider;
    private WaveFormat? _reverseTargetFormat;
    /// <summary>
    /// TickCount64 deadlines in milliseconds: until the forward deadline passes, the reverse
    /// loopback drops its chunks, and until the reverse deadline passes, the forward loopback drops
    /// its chunks.
    /// </summary>
    private long _forwardAudibleUntilMs;
    private long _reverseAudibleUntilMs;

    /// <summary>
    /// Bundles one extra loopback with its mixer input and the exact handler delegate, so Stop can
    /// remove that input and unsubscribe that same delegate.
    /// </summary>
    private sealed class AdditionalSourceChain
    {
        public AdditionalSourceChain(
            WasapiLoopbackCapture capture,
            VolumeSampleProvider volume,
            EventHandler<WaveInEventArgs> dataAvailable)
        {
            Capture = capture;
            Volume = volume;
            DataAvailable = dataAvailable;
        }

        public WasapiLoopbackCapture Capture { get; }
        public VolumeSampleProvider Volume { get; }
        public EventHandler<WaveInEventArgs> DataAvailable { get; }
    }

    /// <summary>
    /// Filled by AddAdditionalSources during Start and emptied by StopAdditionalSources.
    /// </summary>
    private readonly List<AdditionalSourceChain> _additionalSourceChains = new();
    /// <summary>
    /// Filled straight from the Start arguments before validation, so Stop disposes these devices
    /// even when their chains were never built.
    /// </summary>
    private readonly List<MMDevice> _additionalDevices = new();  // Track additional source devices for disposal

    public AudioBridgeEngine(FileLogger logger)
    {
        _logger = logger;
    }

    public event EventHandler<StatusEventArgs>? Status;

    /// <summary>
    /// Set only after every stream has started; Stop and a failed Start reset it to false.
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// The forward output format, or null while stopped.
    /// </summary>
    public WaveFormat? CurrentFormat { get; private set; }

    /// <summary>
    /// The current bridge mode (OneWay or BiDirectional).
    /// </summary>
    public BridgeMode Mode { get; private set; }

    /// <summary>
    /// Start a one-way bridge (backward compatible).
    /// </summary>
    public void Start(
        MMDevice primaryDevice,
        MMDevice secondaryDevice,
        AudioDeviceIdentifier primaryIdentity,
        bool enableMicMonitor,
        int micVolumePercent,
        int secondaryVolumePercent)
    {
        // Delegate to extended method with legacy defaults
        Start(
            primaryDevice,
            secondaryDevice,
            primaryIdentity,
            enableMicMonitor,
            micVolumePercent,
            secondaryVolumePercent,
            BridgeMode.OneWay,
            additionalSources: null);
    }

    /// <summary>
    /// Start a bridge with optional bidirectional + additional source support.
    /// </summary>
    public void Start(
        MMDevice primaryDevice,
        MMDevice secondaryDevice,
        AudioDeviceIdentifier primaryIdentity,
        bool enableMicMonitor,
        int micVolumePercent,
        int secondaryVolumePercent,
        BridgeMode mode,
        IReadOnlyList<AdditionalSource>? additionalSources)
    {
        // Once Dispose has run, Start cannot rebuild the graph.
        ObjectDisposedException.ThrowIf(_disposed, nameof(AudioBridgeEngine));
        ArgumentNullException.ThrowIfNull(primaryDevice);
        ArgumentNullException.ThrowIfNull(secondaryDevice);

        // Tears down any earlier graph first; when nothing exists, Stop returns without logging or
        // raising Status.
        Stop();
        // From here until the flag is cleared, a playback stop only records _startFailure.
        Interlocked.Exchange(ref _isStartingPipeline, 1);
        Volatile.Write(ref _startFailure, null);

        try
        {
            _primaryDevice = primaryDevice;
            _primaryIdentity = primaryIdentity;
            _secondaryDevice = secondaryDevice;

            // Normalize additional sources
            var sources = additionalSources ?? Array.Empty<AdditionalSource>();
            // Ownership of the extra devices passes to the engine here, before validation, so the
            // catch block's Stop disposes them even if validation throws.
            _additionalDevices.AddRange(sources.Select(source => source.Device));
            var additionalEndpointIds = sources.Select(source => source.Device.ID).ToList();
            // A duplicate or conflicting extra source fails the whole start before any capture
            // object is created.
            ValidateAdditionalSourceEndpoints(primaryDevice.ID, secondaryDevice.ID, additionalEndpointIds);
            Mode = mode;

            _logger.Log($"Starting audio bridge from {primaryDevice.FriendlyName} to {secondaryDevice.FriendlyName} (mode={mode}, additionalSources={sources.Count})");

            // The loopback buffer must exist before BuildMixer, which throws without it.
            _loopback = new WasapiLoopbackCapture(primaryDevice);
            _loopbackBuffer = new BufferedWaveProvider(_loopback.WaveFormat)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = BufferDuration
            };
            // The handler drops chunks while the reverse path is audible and buffers the rest.
            _loopback.DataAvailable += OnLoopbackDataAvailable;

            // Build mixer with mic + additional sources
            var mixerProvider = BuildMixer(primaryDevice, secondaryDevice, enableMicMonitor, micVolumePercent, sources);
            // Applied after the mix, so this one volume scales loopback, extra sources and mic
            // together.
            _secondaryVolumeProvider = new VolumeSampleProvider(mixerProvider)
            {
                Volume = ClampVolume(secondaryVolumePercent)
            };

            _playback = new WasapiOut(secondaryDevice, AudioClientShareMode.Shared, true, PlaybackLatencyMs);
            // The meter marks when the forward path plays audio, for the two-way gate.
            var forwardMeter = new MeteringSampleProvider(_secondaryVolumeProvider, _secondaryVolumeProvider.WaveFormat.SampleRate / 100);
            forwardMeter.StreamVolume += OnForwardStreamVolume;
            // ToWaveProvider turns the float sample chain into the wave provider that WasapiOut
            // renders.
            _playback.Init(forwardMeter.ToWaveProvider());
            // After startup this handler stops the whole bridge when the forward playback ends;
            // during startup it only records the failure.
            _playback.PlaybackStopped += PlaybackOnPlaybackStopped;

            // Build reverse pipeline if bidirectional
            if (mode == BridgeMode.BiDirectional)
            {
                // Built after the forward path, so a failure here still leaves every forward
                // object for the catch block's Stop to dispose.
                BuildReversePipeline(primaryDevice, secondaryDevice, secondaryVolumePercent);
            }

            // All captures start before the players, so the buffers begin filling before the first
            // render pull.
            _loopback.StartRecording();

            // Start additional source capture streams
            foreach (var sourceChain in _additionalSourceChains)
            {
                sourceChain.Capture.StartRecording();
            }

            _playback.Play();

            // Start reverse pipeline if active
            if (_reverseLoopback != null)
            {
                _reverseLoopback.StartRecording();
            }
            _reversePlayback?.Play();

            // The forward output format, which equals _targetFormat because every stage after
            // conversion keeps that format.
            CurrentFormat = _secondaryVolumeProvider.WaveFormat;
            IsRunning = true;
            // Clears the startup flag before the failure check, so a stop event after this point
            // calls Stop instead of being recorded.
            Interlocked.Exchange(ref _isStartingPipeline, 0);

            var startupFailure = Volatile.Read(ref _startFailure);
            if (startupFailure != null)
            {
                // A playback stop during startup makes Start fail; the catch block then tears the
                // half-started graph down.
                throw new InvalidOperationException(
                    "A WASAPI stream stopped while the audio graph was starting.",
                    startupFailure);
            }

            // A playback stop between clearing the flag and this check may already have run Stop,
            // in which case "Running" is not raised.
            if (IsRunning)
            {
                Status?.Invoke(this, new StatusEventArgs("Running"));
            }
        }
        catch (Exception ex)
        {
            _logger.Log($"Start failed: {ex}");
            // Stop releases whatever was built, including devices received as arguments, before
            // the exception reaches the caller.
            Stop();
            throw;
        }
        finally
        {
            // Also clears the flag on the failure path, so later stop events are handled normally.
            Interlocked.Exchange(ref _isStartingPipeline, 0);
        }
    }


    /// <summary>
    /// Validates additional source endpoints to prevent conflicts.
    ///
    /// Ensures:
    /// - No additional source is the same as the primary or secondary device (pipeline conflict)
    /// - No duplicate additional sources
    /// - Invalid or missing endpoints fail clearly instead of silently skipping
    ///
    /// This prevents invalid loopback pipelines and gives clear error messages
    /// when a previously saved additional source is removed or disabled.
    /// </summary>
    /// <param name="primaryEndpointId">Endpoint ID of the primary (loopback source) device.</param>
    /// <param name="secondaryEndpointId">Endpoint ID of the secondary (playback destination) device.</param>
    /// <param name="additionalEndpointIds">List of additional source endpoint IDs.</param>
    /// <exception cref="ArgumentException">Thrown if additional source endpoints conflict with or duplicate primary/secondary devices.</exception>
    public static void ValidateAdditionalSourceEndpoints(
        string primaryEndpointId,
        string secondaryEndpointId,
        IReadOnlyList<string> additionalEndpointIds)
    {
        // Checked before the loop, so a null list throws even when nothing else is wrong.
        ArgumentNullException.ThrowIfNull(primaryEndpointId);
        ArgumentNullException.ThrowIfNull(secondaryEndpointId);
        ArgumentNullException.ThrowIfNull(additionalEndpointIds);

        // Case-insensitive, matching the comparisons below: "ABC" and "abc" count as the same
        // endpoint. An empty list passes without error.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var id in additionalEndpointIds)
        {
            // Check for invalid ID (empty or whitespace)
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException(
                    "Additional source endpoint id must not be empty.",
                    nameof(additionalEndpointIds));
            }

            // Check for conflicts with primary device (source/loopback)
            if (string.Equals(id, primaryEndpointId, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    $"Additional source '{id}' conflicts with primary device.",
                    nameof(additionalEndpointIds));
            }

            // Check for conflicts with secondary device (destination/playback)
            if (string.Equals(id, secondaryEndpointId, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    $"Additional source '{id}' conflicts with secondary device.",
                    nameof(additionalEndpointIds));
            }

            // Check for duplicates in the list
            if (!seenIds.Add(id))
            {
                throw new ArgumentException(
                    $"Additional source '{id}' is listed multiple times.",
                    nameof(additionalEndpointIds));
            }
        }
    }

    public void Stop()
    {
        // Returns with nothing logged when no part of a graph exists, so Start's leading Stop is
        // silent on a fresh engine.
        if (!IsRunning && _loopback is null && _playback is null && _micCapture is null
            && _additionalSourceChains.Count == 0 && _additionalDevices.Count == 0 && _reverseLoopback is null
            && _reversePlayback is null && _primaryDevice is null && _secondaryDevice is null
            && _micDevice is null)
        {
            return;
        }

        // If another Stop is already running, this call returns at once instead of releasing the
        // same objects twice.
        if (Interlocked.Exchange(ref _isStopping, 1) != 0)
        {
            return;
        }

        _logger.Log("Stopping audio bridge");

        try
        {
            // Unsubscribing first keeps a late capture callback from writing into a buffer that is
            // about to be released.
            if (_loopback is not null)
            {
                _loopback.DataAvailable -= OnLoopbackDataAvailable;
            }

            // Removed before _playback.Stop so that the stop event it raises does not start
            // another Stop.
            if (_playback is not null)
            {
                _playback.PlaybackStopped -= PlaybackOnPlaybackStopped;
            }

            // Captures stop before the playback they feed; devices are disposed last, after the
            // objects that use them.
            SafeExecute("Stop loopback", () => _loopback?.StopRecording());
            StopMicChain();
            StopAdditionalSources();
            StopReversePipeline();
            SafeExecute("Stop playback", () => _playback?.Stop());
            SafeExecute("Dispose loopback", () => _loopback?.Dispose());
            SafeExecute("Dispose playback", () => _playback?.Dispose());
            SafeExecute("Dispose primary device", () => _primaryDevice?.Dispose());
            SafeExecute("Dispose secondary device", () => _secondaryDevice?.Dispose());

            // Clearing the fields makes the early-exit check above pass on the next call, so
            // repeated Stop calls are harmless.
            _loopbackBuffer = null;
            _loopback = null;
            _playback = null;
            _secondaryVolumeProvider = null;
            _mixer = null;
            _primaryDevice = null;
            _primaryIdentity = null;
            _secondaryDevice = null;
            _targetFormat = null;
            CurrentFormat = null;
            IsRunning = false;
            Mode = BridgeMode.OneWay;
            // Raised on every Stop that gets past the guards, including the teardown after a
            // failed Start.
            Status?.Invoke(this, new StatusEventArgs("Stopped"));
        }
        finally
        {
            Interlocked.Exchange(ref _isStopping, 0);
        }
    }

    /// <summary>
    /// One percentage drives both paths: the forward mix on the secondary device and, in two-way
    /// mode, the reverse stream on the primary device.
    /// </summary>
    public void SetSecondaryVolume(int percent, bool applyEndpointVolume = false)
    {
        if (_secondaryVolumeProvider is not null)
        {
            // ClampVolume limits the value to 0..1, so 35 becomes 0.35 and 150 becomes 1.0.
            _secondaryVolumeProvider.Volume = ClampVolume(percent);
        }

        if (_reverseVolumeProvider is not null)
        {
            _reverseVolumeProvider.Volume = ClampVolume(percent);
        }

        // Optionally also sets the secondary device's own endpoint volume; a COM, state or access
        // error is logged and the in-app volumes stay as set.
        if (applyEndpointVolume && _secondaryDevice is not null)
        {
            try
            {
                _secondaryDevice.AudioEndpointVolume.MasterVolumeLevelScalar = ClampVolume(percent);
            }
            catch (COMException ex)
            {
                _logger.Log("Failed to set endpoint volume: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                _logger.Log("Failed to set endpoint volume: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.Log("Failed to set endpoint volume: " + ex.Message);
            }
        }
    }

    public void SetMicMonitor(bool enabled, int micVolumePercent)
    {
        // Ignored while stopped; the mic setting only takes effect through Start's
        // enableMicMonitor argument then.
        if (!IsRunning)
        {
            return;
        }

        try
        {
            // Three cases: build the chain, tear it down, or, when the chain already matches the
            // request, only update its volume.
            if (enabled && _micCapture is null)
            {
                StartMicChain(micVolumePercent);
            }
            else if (!enabled && _micCapture is not null)
            {
                StopMicChain();
            }
            else if (_micVolumeProvider is not null)
            {
                _micVolumeProvider.Volume = enabled ? ClampVolume(micVolumePercent) : 0;
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.Log("Mic monitor update failed: " + ex.Message);
            // Any partly built or failed chain is torn down so the mixer has no mic input left
            // behind.
            StopMicChain();
        }
    }

    private void StartMicChain(int micVolumePercent)
    {
        // Needs the mixer and target format that BuildMixer sets, so this returns without effect
        // before BuildMixer has run or after Stop.
        if (_primaryDevice is null || _targetFormat is null || _mixer is null)
        {
            return;
        }

        // No matching microphone leaves mic monitoring off without an error.
        _micDevice = GetPreferredMic(_primaryDevice);
        if (_micDevice is null)
        {
            return;
        }

        try
        {
            _logger.Log("Mic monitor using " + _micDevice.FriendlyName);
            _micCapture = new WasapiCapture(_micDevice);
            _micBuffer = new BufferedWaveProvider(_micCapture.WaveFormat)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = BufferDuration
            };
            _micCapture.DataAvailable += OnMicDataAvailable;

            // The mic is converted to the forward target format before it joins the mixer, like
            // every other input.
            var micProvider = ResampleToOutput(_micBuffer.ToSampleProvider(), _targetFormat);
            _micVolumeProvider = new VolumeSampleProvider(micProvider)
            {
                Volume = ClampVolume(micVolumePercent)
            };
            // The input joins the running mix before recording starts, so its buffer is read from
            // the first callback on.
            _mixer.AddMixerInput(_micVolumeProvider);
            // Resets the activity log window and counters so the first log covers only this chain.
            _lastMicActivityLogUtc = DateTimeOffset.UtcNow;
            Interlocked.Exchange(ref _micPeakSinceLastLog, 0);
            Interlocked.Exchange(ref _micCallbacksSinceLastLog, 0);
            Interlocked.Exchange(ref _micBytesSinceLastLog, 0);
            _micCapture.StartRecording();
        }
        catch
        {
            // Releases whatever this attempt built before the exception continues to the caller.
            StopMicChain();
            throw;
        }
    }

    /// <summary>
    /// Callable at any time: each step checks for null, so it is harmless when no mic chain exists.
    /// </summary>
    private void StopMicChain()
    {
        if (_micCapture is not null)
        {
            _micCapture.DataAvailable -= OnMicDataAvailable;
        }

        // The mixer input is removed before the capture is stopped, so the mixer stops reading
        // this buffer before it is released.
        var micVolumeProvider = _micVolumeProvider;
        if (micVolumeProvider is not null)
        {
            SafeExecute("Remove mic mixer input", () => _mixer?.RemoveMixerInput(micVolumeProvider));
            _micVolumeProvider = null;
        }

        SafeExecute("Stop mic", () => _micCapture?.StopRecording());
        
        try
        {
            _micCapture?.Dispose();
        }
        catch (Exception ex) when (IsCleanupException(ex))
        {
            _logger.Log("Dispose mic failed: " + ex.Message);
        }

        try
        {
            // _micDevice came from GetPreferredMic, which hands ownership of the selected device
            // to this chain.
            _micDevice?.Dispose();
        }
        catch (Exception ex) when (IsCleanupException(ex))
        {
            _logger.Log("Dispose mic device failed: " + ex.Message);
        }

        _micCapture = null;
        _micDevice = null;
        _micBuffer = null;
        // Zeroes the counters so a later chain does not log activity left over from this one.
        Interlocked.Exchange(ref _micPeakSinceLastLog, 0);
        Interlocked.Exchange(ref _micCallbacksSinceLastLog, 0);
        Interlocked.Exchange(ref _micBytesSinceLastLog, 0);
    }

    private void OnLoopbackDataAvailable(object? sender, WaveInEventArgs args)
    {
        // In two-way mode this loopback also records the reverse playback; see OnForwardStreamVolume.
        if (Environment.TickCount64 < Volatile.Read(ref _reverseAudibleUntilMs))
        {
            return;
        }

        // Bytes stay in the capture format; the conversion to the output format happens when the
        // mixer reads.
        _loopbackBuffer?.AddSamples(args.Buffer, 0, args.BytesRecorded);
    }

    /// <summary>
    /// A loopback records everything its device plays, so in two-way mode each path would also
    /// capture the other path's playback and send it round again without end. Each path marks
    /// when it passes audio on, and a loopback is dropped while the path playing on its device
    /// was audible within EchoHoldMs: only one direction carries audio at a time. In one-way mode
    /// the reverse path never marks itself and the forward loopback always passes.
    /// </summary>
    private void OnForwardStreamVolume(object? sender, StreamVolumeEventArgs args)
    {
        // MaxSampleValues holds one peak per channel for the last block; any channel above the
        // gate, such as 0.02, pushes the deadline to now plus 400 ms, while a block peaking at
        // 0.0005 leaves it unchanged.
        if (args.MaxSampleValues.Max() > EchoGatePeak)
        {
            Volatile.Write(ref _forwardAudibleUntilMs, Environment.TickCount64 + EchoHoldMs);
        }
    }

    private void OnMicDataAvailable(object? sender, WaveInEventArgs args)
    {
        _micBuffer?.AddSamples(args.Buffer, 0, args.BytesRecorded);
        // Buffers first, then updates the activity counters and may write a log line.
        TrackMicActivity(args.Buffer, args.BytesRecorded);
    }

    private MixingSampleProvider BuildMixer(
        MMDevice primaryDevice,
        MMDevice secondaryDevice,
        bool enableMicMonitor,
        int micVolumePercent,
        IReadOnlyList<AdditionalSource> additionalSources)
    {
        // BuildMixer's loopback input reads this buffer, so Start creates it first.
        if (_loopbackBuffer is null)
        {
            throw new InvalidOperationException("Loopback buffer is not initialized. Ensure Start() completed successfully before building the mixer.");
        }

        // Each AudioClient read activates a new client, which must be disposed.
        using var secondaryAudioClient = secondaryDevice.AudioClient;
        var secondaryMixFormat = secondaryAudioClient.MixFormat;
        // Only the mix format's rate and channel count are taken; the output is always 32-bit
        // float. A 48000 Hz stereo mix format, for example, gives 48000 Hz, 2-channel float.
        _targetFormat = WaveFormat.CreateIeeeFloatWaveFormat(secondaryMixFormat.SampleRate, secondaryMixFormat.Channels);

        // Primary loopback source
        var loopbackProvider = ResampleToOutput(_loopbackBuffer.ToSampleProvider(), _targetFormat);

        var mixerInputs = new List<ISampleProvider> { loopbackProvider };

        // With ReadFully the mixer returns the full requested count, padding with silence, so
        // playback keeps running while inputs have no data.
        _mixer = new MixingSampleProvider(mixerInputs)
        {
            ReadFully = true
        };

        // Add additional sources to the mixer
        AddAdditionalSources(additionalSources);

        if (enableMicMonitor)
        {
            // Runs after _mixer and _targetFormat are set, which StartMicChain requires.
            StartMicChain(micVolumePercent);
        }

        return _mixer;
    }

    private void AddAdditionalSources(IReadOnlyList<AdditionalSource> additionalSources)
    {
        // Without the mixer and target format from BuildMixer, nothing is added.
        if (_mixer is null || _targetFormat is null)
        {
            return;
        }

        foreach (var additionalSource in additionalSources)
        {
            WasapiLoopbackCapture? capture = null;
            EventHandler<WaveInEventArgs>? dataAvailableHandler = null;
            try
            {
                _logger.Log($"Adding additional source: {additionalSource.Device.FriendlyName} (volume={additionalSource.VolumePercent}%)");

                capture = new WasapiLoopbackCapture(additionalSource.Device);
                var buffer = new BufferedWaveProvider(capture.WaveFormat)
                {
                    DiscardOnBufferOverflow = true,
                    BufferDuration = BufferDuration
                };

                // The handler captures this source's own buffer and is stored so Stop can remove
                // the same delegate.
                dataAvailableHandler = (_, args) => buffer.AddSamples(args.Buffer, 0, args.BytesRecorded);
                capture.DataAvailable += dataAvailableHandler;
                var provider = ResampleToOutput(buffer.ToSampleProvider(), _targetFormat);
                var volume = new VolumeSampleProvider(provider)
                {
                    Volume = ClampVolume(additionalSource.VolumePercent)
                };

                // The volume stage is the mixer input, so StopAdditionalSources removes it by that
                // same reference.
                _mixer.AddMixerInput(volume);

                // Track for Start/Stop lifecycle
                _additionalSourceChains.Add(new AdditionalSourceChain(capture, volume, dataAvailableHandler));
                // Once the chain list owns the capture, clearing the local keeps the catch block
                // from disposing it.
                capture = null;
            }
            catch (Exception ex)
            {
                // Only the capture that failed mid-setup is released here; chains already added
                // stay listed for the Stop that follows in Start's catch.
                if (capture is not null && dataAvailableHandler is not null)
                {
                    capture.DataAvailable -= dataAvailableHandler;
                }

                SafeExecute("Dispose failed additional source", () => capture?.Dispose());
                _logger.Log($"Adding additional source '{additionalSource.Device.FriendlyName}' failed: {ex.Message}");
                throw;
            }
        }
    }

    /// <summary>
    /// Stop all additional source capture streams.
    /// </summary>
    private void StopAdditionalSources()
    {
        foreach (var sourceChain in _additionalSourceChains)
        {
            if (_mixer is not null)
            {
                // Removing the input first stops the mixer from reading this source before its
                // capture is stopped and disposed.
                SafeExecute("Remove additional mixer input", () => _mixer.RemoveMixerInput(sourceChain.Volume));
            }

            sourceChain.Capture.DataAvailable -= sourceChain.DataAvailable;
            SafeExecute("Stop additional source", () => sourceChain.Capture.StopRecording());
            SafeExecute("Dispose additional source", () => sourceChain.Capture.Dispose());
        }
        _additionalSourceChains.Clear();

        // Dispose additional source devices
        foreach (var dev in _additionalDevices)
        {
            // Devices are disposed separately because _additionalDevices is filled in Start even
            // when no chain was built for them.
            SafeExecute("Dispose additional source device", dev.Dispose);
        }
        _additionalDevices.Clear();
    }

    /// <summary>
    /// Build a reverse pipeline: secondary loopback -> primary playback.
    /// This lets audio played on the secondary device be heard on the primary
    /// device while keeping the original one-way bridge semantics intact.
    /// OnForwardStreamVolume describes the gate that keeps the two paths from feeding each other.
    /// </summary>
    private void BuildReversePipeline(MMDevice primaryDevice, MMDevice secondaryDevice, int volumePercent)
    {
        _logger.Log($"Building reverse pipeline {secondaryDevice.FriendlyName} -> {primaryDevice.FriendlyName}");
        
        // Capture from the secondary device loopback
        _reverseLoopback = new WasapiLoopbackCapture(secondaryDevice);
        _reverseLoopbackBuffer = new BufferedWaveProvider(_reverseLoopback.WaveFormat)
        {
            DiscardOnBufferOverflow = true,
            BufferDuration = BufferDuration
        };
        // The handler applies the two-way gate and records when this path carries audible sound.
        _reverseLoopback.DataAvailable += OnReverseLoopbackDataAvailable;

        using var primaryAudioClient = primaryDevice.AudioClient;
        var primaryMixFormat = primaryAudioClient.MixFormat;
        // The reverse target follows the primary device's mix format, independent of the forward
        // target format.
        _reverseTargetFormat = WaveFormat.CreateIeeeFloatWaveFormat(primaryMixFormat.SampleRate, primaryMixFormat.Channels);
        
        var reverseProvider = ResampleToOutput(_reverseLoopbackBuffer.ToSampleProvider(), _reverseTargetFormat);
        _reverseVolumeProvider = new VolumeSampleProvider(reverseProvider)
        {
            Volume = ClampVolume(volumePercent)
        };

        // Playback to the primary device
        _reversePlayback = new WasapiOut(primaryDevice, AudioClientShareMode.Shared, true, PlaybackLatencyMs);
        // The reverse path has no mixer; its only stage after conversion is this volume stage,
        // which SetSecondaryVolume also drives.
        _reversePlayback.Init(_reverseVolumeProvider.ToWaveProvider());
    }

    private void OnReverseLoopbackDataAvailable(object? sender, WaveInEventArgs args)
    {
        // This loopback also records the forward playback; see OnForwardStreamVolume.
        var now = Environment.TickCount64;
        // While the forward path played audible sound within the last 400 ms, this chunk holds at
        // least partly the forward playback and is dropped.
        if (now < Volatile.Read(ref _forwardAudibleUntilMs))
        {
            return;
        }

        // Unlike the forward path, which is metered at playback, this path is measured on the raw
        // captured chunk. A chunk peaking at 0.3 at tick 10000 blocks the forward loopback until
        // tick 10400.
        if (MeasurePeak(args.Buffer, args.BytesRecorded, _reverseLoopbackBuffer?.WaveFormat) > EchoGatePeak)
        {
            Volatile.Write(ref _reverseAudibleUntilMs, now + EchoHoldMs);
        }

        // The chunk is buffered whether or not it was loud; only the forward gate can drop it.
        _reverseLoopbackBuffer?.AddSamples(args.Buffer, 0, args.BytesRecorded);
    }

    /// <summary>
    /// Stop the reverse pipeline gracefully.
    /// </summary>
    private void StopReversePipeline()
    {
        if (_reverseLoopback is not null)
        {
            _reverseLoopback.DataAvailable -= OnReverseLoopbackDataAvailable;
        }

        // Each step checks for null, so this is harmless in one-way mode, where nothing was built.
        SafeExecute("Stop reverse loopback", () => _reverseLoopback?.StopRecording());
        SafeExecute("Stop reverse playback", () => _reversePlayback?.Stop());
        
        try
        {
            _reverseLoopback?.Dispose();
        }
        catch (Exception ex) when (IsCleanupException(ex))
        {
            _logger.Log("Dispose reverse loopback failed: " + ex.Message);
        }

        try
        {
            _reversePlayback?.Dispose();
        }
        catch (Exception ex) when (IsCleanupException(ex))
        {
            _logger.Log("Dispose reverse playback failed: " + ex.Message);
        }

        _reverseLoopback = null;
        _reverseLoopbackBuffer = null;
        _reversePlayback = null;
        _reverseVolumeProvider = null;
        _reverseTargetFormat = null;
    }

    /// <summary>
    /// Channels are converted before the sample rate: a 44100 Hz mono input for a 48000 Hz stereo
    /// target becomes stereo first, then goes through the WDL resampler. The bit depth is already
    /// float from ToSampleProvider.
    /// </summary>
    private static ISampleProvider ResampleToOutput(ISampleProvider provider, WaveFormat target)
    {
        var converted = EnsureChannelCount(provider, target.Channels);
        if (converted.WaveFormat.SampleRate != target.SampleRate)
        {
            converted = new WdlResamplingSampleProvider(converted, target.SampleRate);
        }

        return converted;
    }

    private static ISampleProvider EnsureChannelCount(ISampleProvider provider, int targetChannels)
    {
        if (provider.WaveFormat.Channels == targetChannels)
        {
            return provider;
        }

        // Mono is duplicated into both stereo channels.
        if (provider.WaveFormat.Channels == 1 && targetChannels == 2)
        {
            return new MonoToStereoSampleProvider(provider);
        }

        if (provider.WaveFormat.Channels == 2 && targetChannels == 1)
        {
            // Stereo to mono averages the two channels at half gain each, so a full-scale sample
            // in both stays within full scale.
            return new StereoToMonoSampleProvider(provider) { LeftVolume = 0.5f, RightVolume = 0.5f };
        }

        // Any other reduction uses a mapping matrix; any increase other than mono to stereo, such
        // as 2 to 6, throws, and in Start that fails the whole start.
        if (provider.WaveFormat.Channels > targetChannels)
        {
            return CreateDownmix(provider, targetChannels);
        }

        throw new InvalidOperationException($"Unsupported channel conversion from {provider.WaveFormat.Channels} to {targetChannels}.");
    }

    private static ChannelMappingSampleProvider CreateDownmix(ISampleProvider provider, int targetChannels)
    {
        if (targetChannels <= 0)
        {
            throw new InvalidOperationException($"Unsupported channel conversion from {provider.WaveFormat.Channels} to {targetChannels}.");
        }

        var sourceChannels = provider.WaveFormat.Channels;
        if (targetChannels == 2)
        {
            // Row-major matrix: the entry at output * sourceChannels + input is that input's gain
            // in that output channel.
            var stereoMapping = new float[targetChannels * sourceChannels];
            if (sourceChannels >= 6)
            {
                // With six or more inputs, left takes input 0 at 1, input 2 at 0.5 and input 4 at
                // 0.5; right takes input 1 at 1, input 2 at 0.5 and input 5 at 0.5; any further
                // inputs are dropped.
                stereoMapping[0] = 1f;
                stereoMapping[sourceChannels + 1] = 1f;

                // If center/surround are present, add them at -6dB to avoid
                // over-amplifying the primary stereo pair.
                stereoMapping[2] = 0.5f;
                stereoMapping[sourceChannels + 2] = 0.5f;
                stereoMapping[4] = 0.5f;
                stereoMapping[sourceChannels + 5] = 0.5f;
            }
            else
            {
                // With three to five inputs only the first two pass, input 0 to left and input 1
                // to right; the rest are dropped.
                if (sourceChannels >= 1)
                {
                    stereoMapping[0] = 1f;
                }

                if (sourceChannels >= 2)
                {
                    stereoMapping[sourceChannels + 1] = 1f;
                }
            }

            return new ChannelMappingSampleProvider(provider, targetChannels, stereoMapping);
        }

        var mapping = new float[targetChannels * sourceChannels];
        // Other targets get every input at equal gain in every output: 6 to 1 gives each input
        // 1/6, and 4 to 3 makes each output the average of all four inputs.
        var gain = 1f / sourceChannels;
        for (var outChannel = 0; outChannel < targetChannels; outChannel++)
        {
            for (var inChannel = 0; inChannel < sourceChannels; inChannel++)
            {
                mapping[outChannel * sourceChannels + inChannel] = gain;
            }
        }

        return new ChannelMappingSampleProvider(provider, targetChannels, mapping);
    }

    /// <summary>
    /// Applies the mapping matrix frame by frame, turning each source frame into one output frame
    /// of float samples.
    /// </summary>
    private sealed class ChannelMappingSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly float[] _mapping;
        private float[] _sourceBuffer = Array.Empty<float>();

        public ChannelMappingSampleProvider(ISampleProvider source, int targetChannels, float[] mapping)
        {
            _source = source;
            _mapping = mapping;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, targetChannels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            var outputChannels = WaveFormat.Channels;
            var inputChannels = _source.WaveFormat.Channels;
            // count is in samples; a request of 960 samples for stereo output is 480 frames.
            var outputFrames = count / outputChannels;
            if (outputFrames == 0)
            {
                return 0;
            }

            // Reads the same number of frames from the source: 480 frames of 6-channel input is
            // 2880 samples.
            var requiredSourceSamples = outputFrames * inputChannels;
            EnsureBufferSize(requiredSourceSamples);

            var sourceRead = _source.Read(_sourceBuffer, 0, requiredSourceSamples);
            // A trailing partial source frame is dropped, and the returned count can be smaller
            // than requested when the source runs short.
            var framesRead = sourceRead / inputChannels;
            var samplesWritten = framesRead * outputChannels;

            for (var frame = 0; frame < framesRead; frame++)
            {
                var sourceOffset = frame * inputChannels;
                var outputOffset = offset + frame * outputChannels;

                for (var outChannel = 0; outChannel < outputChannels; outChannel++)
                {
                    float mixed = 0;
                    var mappingOffset = outChannel * inputChannels;
                    for (var inChannel = 0; inChannel < inputChannels; inChannel++)
                    {
                        var coefficient = _mapping[mappingOffset + inChannel];
                        // Zero coefficients are skipped, so inputs a row does not use cost no
                        // work.
                        if (coefficient != 0)
                        {
                            mixed += _sourceBuffer[sourceOffset + inChannel] * coefficient;
                        }
                    }

                    buffer[outputOffset + outChannel] = mixed;
                }
            }

            return samplesWritten;
        }

        private void EnsureBufferSize(int requiredSamples)
        {
            if (_sourceBuffer.Length < requiredSamples)
            {
                // The scratch buffer only grows and is reused across reads, so steady reads
                // allocate nothing.
                Array.Resize(ref _sourceBuffer, requiredSamples);
            }
        }
    }

    private MMDevice? GetPreferredMic(MMDevice primaryRenderDevice)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Every active capture endpoint is enumerated; all but the one returned are disposed
            // in the finally block below.
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();
            MMDevice? selectedDevice = null;
            try
            {
                // The identity passed to Start is preferred; otherwise one is built from the
                // render device's properties.
                var renderIdentity = _primaryIdentity ?? CreateDeviceIdentifier(primaryRenderDevice);
                var captureCandidates = devices.Select(CreateDeviceInfo).ToList();
                var matchedCapture = DeviceMatcher.Match(renderIdentity, captureCandidates, _logger.Log, false);

                if (matchedCapture is null)
                {
                    // When DeviceMatcher finds nothing, this falls back to matching devices by
                    // shared name hints.
                    selectedDevice = MatchCaptureByAssociationHint(primaryRenderDevice, devices, enumerator);
                    if (selectedDevice is not null)
                    {
                        _logger.Log($"Matched microphone by device family hint: {selectedDevice.FriendlyName}");
                    }
                    else
                    {
                        _logger.Log($"No matching microphone found for selected primary device {primaryRenderDevice.FriendlyName}.");
                    }
                }
                else
                {
                    // The match is mapped back to its MMDevice by endpoint id, ignoring case.
                    selectedDevice = devices.FirstOrDefault(device => string.Equals(device.ID, matchedCapture.EndpointId, StringComparison.OrdinalIgnoreCase));
                }

                // The caller owns the returned device; StopMicChain disposes it.
                return selectedDevice;
            }
            finally
            {
                // Dispose non-selected devices via runtime callable wrapper releases.
                foreach (var device in devices.Where(device => device != selectedDevice))
                {
                    SafeDisposeDevice(device);
                }
            }
        }
        catch (COMException ex)
        {
            // A COM or state error during detection is logged and leaves the mic off rather than
            // failing Start.
            _logger.Log($"Mic detect failed: {ex.Message}");
            return null;
        }
        catch (InvalidOperationException ex)
        {
            _logger.Log($"Mic detect failed: {ex.Message}");
            return null;
        }
    }

    private static string NormalizeDeviceName(string name)
    {
        var idx = name.IndexOf('(');
        // Cuts at the first '(' only when it is not at the start: "Speakers (Headset)" becomes
        // "Speakers", and a name that begins with '(' is kept whole.
        if (idx > 0)
        {
            name = name.Substring(0, idx);
        }

        return name.Trim();
    }

    private MMDevice? MatchCaptureByAssociationHint(MMDevice primaryRenderDevice, List<MMDevice> captureDevices, MMDeviceEnumerator enumerator)
    {
        // For "Speakers (Headset)" the hints are "Headset" and "Speakers"; "Microphone (Headset)"
        // shares "Headset" with it and qualifies.
        var renderHints = GetAssociationHints(primaryRenderDevice);

        // Windows can surface paired endpoints separately, but they still share the
        // same device-family hint in the trailing parenthesized name segment.
        if (renderHints.Count == 0)
        {
            return null;
        }

        var captureMatches = captureDevices
            .Select(device => new
            {
                Device = device,
                Hints = GetAssociationHints(device)
            })
            .Where(entry => entry.Hints.Any(hint => renderHints.Contains(hint, StringComparer.OrdinalIgnoreCase)))
            .Select(entry => entry.Device)
            .ToList();

        if (captureMatches.Count > 0)
        {
            _logger.Log("Mic family hint candidates for " + primaryRenderDevice.FriendlyName + ": " + string.Join(" | ", captureMatches.Select(DescribeCaptureDevice)));
        }

        // A single candidate is chosen without further checks.
        if (captureMatches.Count == 1)
        {
            return captureMatches[0];
        }

        // With several candidates, only the default communications capture device is chosen, and
        // only if it is among them; otherwise no mic is selected.
        if (captureMatches.Count > 1)
        {
            try
            {
                // The default endpoint object is disposed when this block ends; only its id is
                // compared.
                using var defaultCommunications = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                var preferred = captureMatches.FirstOrDefault(device => string.Equals(device.ID, defaultCommunications.ID, StringComparison.OrdinalIgnoreCase));
                if (preferred is not null)
                {
                    return preferred;
                }
            }
            catch (COMException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        return null;
    }

    private static HashSet<string> GetAssociationHints(MMDevice device)
    {
        var hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both the parenthesised part and the name before the first '(' become hints; blank ones
        // are skipped and the set ignores case.
        AddAssociationHint(hints, ExtractParentheticalHint(device.FriendlyName));
        AddAssociationHint(hints, NormalizeDeviceName(device.FriendlyName ?? string.Empty));
        return hints;
    }

    private static string? ExtractParentheticalHint(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Uses the last parentheses: "A (B) (C)" yields "C", while "A (B" has no closing ')' after
        // the '(' and yields null.
        var start = value.LastIndexOf('(');
        var end = value.LastIndexOf(')');
        if (start < 0 || end <= start)
        {
            return null;
        }

        return value.Substring(start + 1, end - start - 1).Trim();
    }

    private static void AddAssociationHint(HashSet<string> hints, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        hints.Add(value.Trim());
    }

    private void TrackMicActivity(byte[] buffer, int bytesRecorded)
    {
        if (bytesRecorded <= 0)
        {
            return;
        }

        // Runs on the capture thread; the counters are shared with StartMicChain and StopMicChain,
        // so every update uses Interlocked.
        Interlocked.Add(ref _micBytesSinceLastLog, bytesRecorded);
        Interlocked.Increment(ref _micCallbacksSinceLastLog);
        UpdateMicPeak(MeasurePeak(buffer, bytesRecorded, _micCapture?.WaveFormat));

        var now = DateTimeOffset.UtcNow;
        // Logs at most once every two seconds; calls in between only accumulate.
        if (now - _lastMicActivityLogUtc < TimeSpan.FromSeconds(2))
        {
            return;
        }

        _lastMicActivityLogUtc = now;
        // Exchange reads each total and resets it to zero in one step, so a callback running in
        // between is counted in the next window.
        var callbacks = Interlocked.Exchange(ref _micCallbacksSinceLastLog, 0);
        var bytes = Interlocked.Exchange(ref _micBytesSinceLastLog, 0);
        var peakThousandths = Interlocked.Exchange(ref _micPeakSinceLastLog, 0);
        var peak = peakThousandths / 1000d;

        _logger.Log($"Mic activity: callbacks={callbacks}, bytes={bytes}, peak={peak:0.000}, state={_micCapture?.CaptureState}, format={_micCapture?.WaveFormat}");
    }

    private void UpdateMicPeak(double peak)
    {
        // Rounded to thousandths so it fits a long: 0.4567 becomes 457.
        var peakThousandths = (long)Math.Round(peak * 1000, MidpointRounding.AwayFromZero);
        long currentPeak;
        // Compare-and-swap loop keeps the maximum: it retries when another thread changed the
        // value first and stops as soon as the stored peak is already as high.
        do
        {
            currentPeak = Interlocked.Read(ref _micPeakSinceLastLog);
            if (peakThousandths <= currentPeak)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(ref _micPeakSinceLastLog, peakThousandths, currentPeak) != currentPeak);
    }

    /// <summary>
    /// Returns the largest absolute sample in the chunk, on the same 0..1 scale for both supported
    /// formats.
    /// </summary>
    private static double MeasurePeak(byte[] buffer, int bytesRecorded, WaveFormat? format)
    {
        if (format is null || bytesRecorded <= 0)
        {
            return 0;
        }

        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            double max = 0;
            // Reads whole 4-byte floats only; a trailing partial sample is ignored.
            for (var offset = 0; offset + 3 < bytesRecorded; offset += 4)
            {
                var sample = Math.Abs(BitConverter.ToSingle(buffer, offset));
                if (sample > max)
                {
                    max = sample;
                }
            }

            return max;
        }

        if (format.BitsPerSample == 16)
        {
            double max = 0;
            for (var offset = 0; offset + 1 < bytesRecorded; offset += 2)
            {
                // Divides by 32768, so -32768 maps to 1.0 and 16384 to 0.5.
                var sample = Math.Abs(BitConverter.ToInt16(buffer, offset) / 32768d);
                if (sample > max)
                {
                    max = sample;
                }
            }

            return max;
        }

        // Other formats, such as 24-bit integer, return 0 and so never count as audible for the
        // gate or the mic log.
        return 0;
    }

    private static string DescribeCaptureDevice(MMDevice device)
    {
        return device.FriendlyName + " [" + device.ID + "]";
    }

    private static AudioDeviceIdentifier CreateDeviceIdentifier(MMDevice device)
    {
        var instanceId = GetStringProperty(device, InstanceIdKey);
        // Vendor and product ids come from the instance id string, when one is present.
        var (vendorId, productId) = ParseVidPid(instanceId);

        return new AudioDeviceIdentifier
        {
            EndpointId = device.ID,
            ContainerId = GetStringProperty(device, ContainerIdKey),
            InstanceId = instanceId,
            FriendlyName = NormalizeDeviceName(device.FriendlyName ?? string.Empty),
            VendorId = vendorId,
            ProductId = productId
        };
    }

    /// <summary>
    /// Same fields as CreateDeviceIdentifier, plus the data flow, for the capture candidates passed
    /// to DeviceMatcher.
    /// </summary>
    private static AudioDeviceInfo CreateDeviceInfo(MMDevice device)
    {
        var instanceId = GetStringProperty(device, InstanceIdKey);
        var (vendorId, productId) = ParseVidPid(instanceId);

        return new AudioDeviceInfo
        {
            EndpointId = device.ID,
            ContainerId = GetStringProperty(device, ContainerIdKey),
            InstanceId = instanceId,
            FriendlyName = NormalizeDeviceName(device.FriendlyName ?? string.Empty),
            VendorId = vendorId,
            ProductId = productId,
            Flow = device.DataFlow
        };
    }

    private static (string? VendorId, string? ProductId) ParseVidPid(string? instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
        {
            return (null, null);
        }

        // The first segment that starts with "VID_", contains "PID_" and has at least 8 characters
        // wins: "VID_1234&PID_ABCD" gives ("1234", "ABCD").
        foreach (var segment in instanceId.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!segment.StartsWith("VID_", StringComparison.OrdinalIgnoreCase) ||
                !segment.Contains("PID_", StringComparison.OrdinalIgnoreCase) ||
                segment.Length < 8)
            {
                continue;
            }

            var vidLength = Math.Min(4, segment.Length - 4);
            if (vidLength <= 0)
            {
                continue;
            }

            var vendor = segment.Substring(4, vidLength);

            var pidIndex = segment.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
            string? product = null;
            // A segment that ends right after "PID_" keeps its vendor id and returns a null
            // product id.
            if (pidIndex >= 0 && pidIndex + 4 < segment.Length)
            {
                var remaining = segment.Length - (pidIndex + 4);
                if (remaining > 0)
                {
                    var pidLength = Math.Min(4, remaining);
                    product = segment.Substring(pidIndex + 4, pidLength);
                }
            }

            return (vendor, product);
        }

        // No qualifying segment yields (null, null).
        return (null, null);
    }

    private static string? GetStringProperty(MMDevice device, PropertyKey key)
    {
        try
        {
            var store = device.Properties;
            // Returns null when the key is absent or reading the store throws a COM or state
            // error; otherwise the value's ToString.
            if (store.Contains(key))
            {
                return store[key]?.Value?.ToString();
            }
        }
        catch (COMException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Releases a device while ignoring COM and state errors, so one failure cannot stop the
    /// release of the other candidates.
    /// </summary>
    private static void SafeDisposeDevice(MMDevice device)
    {
        try
        {
            device.Dispose();
        }
        catch (COMException)
        {
            // Ignore
        }
        catch (InvalidOperationException)
        {
            // Ignore - device already disposed or in invalid state
        }
    }

    private void PlaybackOnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // A null exception is reported with a generic reason in the log.
        var reason = e.Exception?.ToString() ?? "Requested or device removed";
        _logger.Log("Playback stopped: " + reason);

        // During startup the stop is recorded for Start to throw, instead of tearing down objects
        // Start is still using.
        if (Volatile.Read(ref _isStartingPipeline) != 0)
        {
            // Only the first failure is kept; later ones find _startFailure set and leave it
            // unchanged.
            Interlocked.CompareExchange(
                ref _startFailure,
                e.Exception ?? new InvalidOperationException("Playback stopped before the WASAPI graph completed startup."),
                null);
            return;
        }

        // After startup, the forward playback ending tears down the whole bridge.
        Stop();
    }

    /// <summary>
    /// Maps a percentage to a 0..1 gain, clamping out-of-range input: -5 gives 0 and 250 gives 1.0.
    /// </summary>
    private static float ClampVolume(int percent)
    {
        if (percent < 0)
        {
            percent = 0;
        }

        if (percent > 100)
        {
            percent = 100;
        }

        return percent / 100f;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before Stop, so Start throws from then on and a second Dispose returns at once.
        _disposed = true;
        Stop();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Logs and swallows ObjectDisposed, COM and invalid-operation errors so teardown moves on to
    /// its next step; any other exception propagates to the caller.
    /// </summary>
    private void SafeExecute(string operation, Action action)
    {
        try
        {
            action();
        }
        catch (ObjectDisposedException ex)
        {
            _logger.Log(operation + " failed: " + ex.Message);
        }
        catch (COMException ex)
        {
            _logger.Log(operation + " failed: " + ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            _logger.Log(operation + " failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Used as a catch filter in the dispose steps; it also covers access errors, which SafeExecute
    /// does not catch.
    /// </summary>
    private static bool IsCleanupException(Exception exception)
    {
        return exception is ObjectDisposedException
            or COMException
            or InvalidOperationException
            or UnauthorizedAccessException;
    }
}
