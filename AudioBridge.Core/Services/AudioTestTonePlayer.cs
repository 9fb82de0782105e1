/*
 * Plays a short two-pitch sine tone on one audio endpoint and blocks the caller until it ends.
 * Play sizes a float format from the endpoint's mix rate and channel count and feeds a
 * SoftTestToneProvider into a shared-mode WasapiOut. It then polls the provider until its frames
 * run out.
 */
using System;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AudioBridge.Core.Services;

public static class AudioTestTonePlayer
{
    private static readonly TimeSpan ToneDuration = TimeSpan.FromMilliseconds(1200);
    private const int LatencyMs = 80;

    public static void Play(MMDevice device, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(device);

        try
        {
            // Each AudioClient read activates a new client, which must be disposed.
            using var audioClient = device.AudioClient;
            var mixFormat = audioClient.MixFormat;
            var waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mixFormat.SampleRate, mixFormat.Channels);

            using var output = new WasapiOut(device, AudioClientShareMode.Shared, true, LatencyMs);
            var provider = new SoftTestToneProvider(waveFormat, ToneDuration);

            output.Init(provider.ToWaveProvider());
            output.Play();

            // The loop ends when the provider runs out, when playback leaves Playing, or when the
            // deadline passes (one second after the tone length, 2.2 s here), so a stalled device
            // cannot hold the caller forever.
            var deadline = DateTimeOffset.UtcNow.Add(ToneDuration).AddSeconds(1);
            while (provider.HasSamplesRemaining &&
                output.PlaybackState == PlaybackState.Playing &&
                DateTimeOffset.UtcNow < deadline)
            {
                Task.Delay(25).GetAwaiter().GetResult();
            }

            output.Stop();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these four exception types are logged before being rethrown unchanged; any
            // other exception propagates without a log line.
            log?.Invoke($"Test tone playback failed on {device.FriendlyName}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Generates the tone lazily: one mono sample per frame, written to every channel, with the
    /// frame position kept across Read calls.
    /// </summary>
    private sealed class SoftTestToneProvider : ISampleProvider
    {
        private readonly int _totalFrames;
        private int _framePosition;

        public SoftTestToneProvider(WaveFormat waveFormat, TimeSpan duration)
        {
            WaveFormat = waveFormat;
            // Example: 1.2 s at 48000 Hz gives 57600 frames; the floor of 1 keeps a zero duration
            // from yielding an empty tone.
            _totalFrames = Math.Max(1, (int)Math.Round(duration.TotalSeconds * waveFormat.SampleRate, MidpointRounding.AwayFromZero));
        }

        public WaveFormat WaveFormat { get; }

        public bool HasSamplesRemaining => _framePosition < _totalFrames;

        public int Read(float[] buffer, int offset, int count)
        {
            var channels = WaveFormat.Channels;
            // Integer division drops a trailing partial frame, so the returned count is always a
            // multiple of the channel count.
            var framesRequested = count / channels;
            var framesRemaining = _totalFrames - _framePosition;
            var framesToProduce = Math.Min(framesRequested, framesRemaining);

            if (framesToProduce <= 0)
            {
                return 0;
            }

            for (var frame = 0; frame < framesToProduce; frame++)
            {
                var absoluteFrame = _framePosition + frame;
                // Time comes from the absolute frame, so the sine continues across Read calls; at
                // 57600 frames the pitch switches at frame 29952.
                var timeSeconds = absoluteFrame / (double)WaveFormat.SampleRate;
                var progress = absoluteFrame / (double)_totalFrames;
                var frequency = progress < 0.52 ? 523.25 : 659.25;
                var envelope = GetEnvelope(progress);
                var sample = (float)(Math.Sin(2 * Math.PI * frequency * timeSeconds) * 0.16 * envelope);
                var outputIndex = offset + (frame * channels);

                for (var channel = 0; channel < channels; channel++)
                {
                    buffer[outputIndex + channel] = sample;
                }
            }

            _framePosition += framesToProduce;
            return framesToProduce * channels;
        }

        private static double GetEnvelope(double progress)
        {
            // Linear fade-in over the first 8% and fade-out over the last 18%; at progress 0.91
            // the gain is 0.09 / 0.18 = 0.5.
            if (progress < 0.08)
            {
                return progress / 0.08;
            }

            if (progress > 1 - 0.18)
            {
                return Math.Max(0, (1 - progress) / 0.18);
            }

            return 1;
        }
    }
}
