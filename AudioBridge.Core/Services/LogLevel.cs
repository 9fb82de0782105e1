namespace AudioBridge.Core.Services;

/// <summary>
/// Severity of a log message.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Declared least to most severe, so underlying values rise with severity.
    /// </summary>
    Debug,
    Info,
    Warning,
    Error,
}
