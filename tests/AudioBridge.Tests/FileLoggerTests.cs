using AudioBridge.Core.Services;

namespace AudioBridge.Tests;

public sealed class FileLoggerTests : IDisposable
{
    private readonly TempDirectory _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void LinesAreWrittenWithTheirLevel()
    {
        // The logger is disposed before the file is read.
        using (var logger = new FileLogger(_dir.Path))
        {
            logger.Log("Bridge started");
            logger.Log(LogLevel.Error, "Device lost");
        }

        var lines = File.ReadAllLines(_dir.File("audiobridge.log"));
        Assert.Equal(2, lines.Length);
        // EndsWith keeps the timestamp prefix out of the check. Log without a level writes INFO.
        Assert.EndsWith("[INFO] Bridge started", lines[0]);
        Assert.EndsWith("[ERROR] Device lost", lines[1]);
    }

    [Fact]
    public void FullLogRotatesAndKeepsFiveFiles()
    {
        // Each line is 68 characters plus its prefix, so a 200-byte file holds only a couple of
        // lines. Forty lines force many rotations.
        using (var logger = new FileLogger(_dir.Path, maxLogFileBytes: 200))
        {
            for (var i = 0; i < 40; i++)
            {
                logger.Log($"line {i:00} " + new string('x', 60));
            }
        }

        var names = Directory.GetFiles(_dir.Path).Select(Path.GetFileName).OrderBy(name => name).ToList();
        // Only four numbered files and the current one remain; anything older is dropped.
        Assert.Equal(new[] { "audiobridge.1.log", "audiobridge.2.log", "audiobridge.3.log", "audiobridge.4.log", "audiobridge.log" }, names);
        Assert.Contains("line 39", File.ReadAllText(_dir.File("audiobridge.log")));
        Assert.DoesNotContain("line 39", File.ReadAllText(_dir.File("audiobridge.1.log")));
        // No file may exceed the cap, so rotation happens before a write would overflow it.
        Assert.All(Directory.GetFiles(_dir.Path), file => Assert.True(new FileInfo(file).Length <= 200));
    }

    [Fact]
    public void LastErrorIsWrittenBesideTheLog()
    {
        using var logger = new FileLogger(_dir.Path);

        logger.WriteLastError("System.InvalidOperationException: kaputt");

        Assert.Equal("System.InvalidOperationException: kaputt", File.ReadAllText(_dir.File("last_error.txt")));
    }

    [Fact]
    public void NothingIsWrittenAfterDispose()
    {
        var logger = new FileLogger(_dir.Path);
        logger.Log("before");
        logger.Dispose();
        // Logging after Dispose must neither throw nor write.
        logger.Log("after");

        Assert.DoesNotContain("after", File.ReadAllText(_dir.File("audiobridge.log")));
    }
}
