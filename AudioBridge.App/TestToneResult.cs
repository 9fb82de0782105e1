namespace AudioBridge.App;

/// <summary>
/// What the headset assistant's tone callback reports: whether the tone played, and if not, why.
/// </summary>
internal sealed record TestToneResult(bool Success, string? Error);
