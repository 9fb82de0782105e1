using System;

#nullable enable

namespace Fenlario.NET.Sdk.Properties.ChangeDetection;

/// <summary>
/// Offsets let many properties share one interval without being polled at the same moment.
/// </summary>
internal class PollingSchedule
{
    /// <summary>
    /// Initializes a PollingSchedule that specifies the frequency how often a device should be polled
    /// </summary>
    /// <param name="interval">The time to wait between polls</param>
    /// <param name="offset">The delay until the first poll occurs</param>
    public PollingSchedule(TimeSpan interval, TimeSpan offset)
    {
        Interval = interval;
        Offset = offset;
    }

    /// <summary>
    /// Poll no more frequent than this value
    /// </summary>
    public TimeSpan Interval { get; }

    /// <summary>
    /// The delay from start until the first poll occurs.
    /// </summary>
    public TimeSpan Offset { get; }
}
