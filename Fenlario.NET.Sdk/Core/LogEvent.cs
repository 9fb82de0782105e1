using System;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Core
{
    /// <summary>
    /// A single log entry stamped with local time at construction.
    /// </summary>
    public sealed class LogEvent
    {
        public LogEvent(string message, LogLevel level = LogLevel.Error, StackLayer layer = StackLayer.NetLib)
        {
            Message = message;
            Level = level;
            Layer = layer;
            Time = DateTimeOffset.Now;
        }

        /// <summary>
        /// Log message
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// The verbosity level of Log events
        /// </summary>
        public LogLevel Level { get; }

        /// <summary>
        /// The origin of the Event, Device Connector or Assorted .NET
        /// </summary>
        public StackLayer Layer { get; }

        public DateTimeOffset Time { get; }

        public override string ToString()
        {
            // Level is uppercased in any culture the same way, e.g. "ERROR - msg - Layer: NetLib".
            return $"{Level.ToString().ToUpperInvariant()} - {Message} - Layer: {Layer}";
        }
    }
}
