/*
 * Pairs a required audio device with a volume percent; both are fixed at construction.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AudioBridge.Core.Services;

public sealed class AdditionalSource
{
    public AdditionalSource(MMDevice device, int volumePercent)
    {
        Device = device ?? throw new ArgumentNullException(nameof(device));
        // Kept exactly as given, with no range check, so values below 0 or above 100 are accepted.
        VolumePercent = volumePercent;
    }

    public MMDevice Device { get; }

    public int VolumePercent { get; }
}
