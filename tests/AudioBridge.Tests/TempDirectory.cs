namespace AudioBridge.Tests;

/// <summary>
/// A fresh folder per test, removed afterwards.
/// </summary>
internal sealed class TempDirectory : IDisposable
{
    public TempDirectory()
    {
        // One GUID per instance, so parallel tests never share a folder.
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "audiobridge-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // Only IOException is swallowed: a file still in use fails no test but leaves the folder
        // behind.
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
