namespace AudioBridge.Core.Services;

/// <summary>
/// Carries the engine's state word, "Running" or "Stopped".
/// </summary>
public sealed class StatusEventArgs : EventArgs
{
    public StatusEventArgs(string status)
    {
        Status = status;
    }

    public string Status { get; }
}
