/*
 * Appends timestamped, level-tagged lines to a size-capped log file, rotating into at most five
 * files (the current one plus four numbered ones) and switching once to a second directory if the
 * first cannot be opened. Each write runs under one lock: EnsureWriter opens the writer lazily,
 * rotating first if the file already reached the cap; ShouldRotateBeforeWrite checks whether the
 * new line would pass the cap; and every line is flushed at once. Opening a writer also starts a
 * background cleanup of stray log files. IO and access errors are swallowed, so logging does not
 * throw to callers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AudioBridge.Core.Services;

public sealed class FileLogger : IDisposable
{
    private const int MaxLogFiles = 5;
    private const long DefaultMaxLogFileBytes = 5L * 1024L * 1024L;
    private const string CurrentLogFileName = "audiobridge.log";

    /// <summary>
    /// Volatile because DirectoryPath reads the directory without the lock while
    /// TrySwitchToFallback can replace both values.
    /// </summary>
    private volatile string _logDirectory;
    private volatile string _logFile;
    private readonly string _fallbackDirectory;
    private readonly long _maxLogFileBytes;
    private StreamWriter? _writer;
    private bool _disposed;
    /// <summary>
    /// A 0/1 flag set through Interlocked so only one cleanup task starts per directory; it is
    /// reset when switching to the fallback.
    /// </summary>
    private int _cleanupScheduled;
    /// <summary>
    /// Makes the fallback a one-time switch; once set, a failed writer creation no longer tries
    /// another directory.
    /// </summary>
    private bool _usingFallback;
    private readonly object _gate = new();

    public FileLogger(string? overrideDirectory = null, long maxLogFileBytes = DefaultMaxLogFileBytes)
    {
        _logDirectory = string.IsNullOrWhiteSpace(overrideDirectory) ? ResolveDirectory() : overrideDirectory;
        _fallbackDirectory = ResolveFallbackDirectory();
        // Caps are clamped to at least 1 byte; with a cap of 1, any non-empty file rotates before
        // the next write.
        _maxLogFileBytes = Math.Max(1L, maxLogFileBytes);
        _logFile = GetCurrentLogPath(_logDirectory);
    }

    public string DirectoryPath => _logDirectory;

    public void Log(string message)
    {
        Log(LogLevel.Info, message);
    }

    /// <summary>
    /// If no writer can be opened in either directory the message is silently dropped.
    /// </summary>
    public void Log(LogLevel level, string message)
    {
        if (_disposed)
        {
            return;
        }

        lock (_gate)
        {
            try
            {
                EnsureWriter();
                if (_writer is null)
                {
                    return;
                }

                var levelTag = level switch
                {
                    LogLevel.Debug => "[DEBUG]",
                    LogLevel.Info => "[INFO]",
                    LogLevel.Warning => "[WARN]",
                    LogLevel.Error => "[ERROR]",
                    _ => "[INFO]"
                };
                // The "O" format gives an ISO 8601 round-trip timestamp with the local offset.
                var line = $"{DateTimeOffset.Now:O} {levelTag} {message}";

                if (ShouldRotateBeforeWrite(line))
                {
                    // After rotation the writer is null, so EnsureWriter opens a fresh, empty
                    // current file for this line.
                    RotateLogs();
                    EnsureWriter();
                    if (_writer is null)
                    {
                        return;
                    }
                }

                _writer.WriteLine(line);
                // Flushing every line keeps the on-disk length accurate for the size checks, which
                // read FileInfo rather than the writer.
                _writer.Flush();
            }
            catch (IOException)
            {
                // Logging must never crash the app.
            }
            catch (ObjectDisposedException)
            {
                // Logging during shutdown is best-effort.
            }
            catch (UnauthorizedAccessException)
            {
                // Keep logging best-effort if the secondary directory is not writable.
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before taking the lock, so later Log and WriteLastError calls return at once.
        _disposed = true;
        lock (_gate)
        {
            _writer?.Dispose();
        }
    }

    public void WriteLastError(string content)
    {
        if (_disposed)
        {
            return;
        }

        lock (_gate)
        {
            // Overwrites last_error.txt in the current log directory and tries the fallback
            // directory only when that write fails; it does not use or need the log writer.
            if (!TryWriteLastError(_logDirectory, content))
            {
                TryWriteLastError(_fallbackDirectory, content);
            }
        }
    }

    private void EnsureWriter()
    {
        if (_writer is not null && IsCurrentLogTooLarge())
        {
            RotateLogs();
        }

        if (_writer is not null)
        {
            return;
        }

        // A failed open in the current directory triggers the one-time fallback attempt.
        if (!TryCreateWriter(_logDirectory, out _writer))
        {
            TrySwitchToFallback();
        }

        if (_writer is not null)
        {
            ScheduleCleanup();
        }
    }

    /// <summary>
    /// Projects the size after writing this line: with the default cap of 5,242,880 bytes, a file
    /// of 5,242,800 bytes plus a 100-byte line and a 2-byte newline totals 5,242,902, so the log
    /// rotates first. An empty file returns false, so one line longer than the cap is still written
    /// instead of rotating endlessly.
    /// </summary>
    private bool ShouldRotateBeforeWrite(string line)
    {
        if (_writer is null)
        {
            return false;
        }

        try
        {
            _writer.Flush();
            // Flushing first makes the file length include any buffered text.
            var currentSize = File.Exists(_logFile) ? new FileInfo(_logFile).Length : 0L;
            if (currentSize == 0)
            {
                return false;
            }

            var newLineBytes = Encoding.UTF8.GetByteCount(line) + Encoding.UTF8.GetByteCount(Environment.NewLine);
            return currentSize + newLineBytes > _maxLogFileBytes;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private bool IsCurrentLogTooLarge()
    {
        try
        {
            _writer?.Flush();
            // Uses the on-disk length alone with >=, catching a file that already sits at the cap
            // before the projected-size check runs.
            return File.Exists(_logFile) && new FileInfo(_logFile).Length >= _maxLogFileBytes;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Closes the writer, then shifts the numbered files from highest to lowest (3 to 4, 2 to 3, 1
    /// to 2, then the current file to 1), so every file moves before its slot is reused; the oldest
    /// slot is deleted first. Errors leave the writer null, so the next write retries.
    /// </summary>
    private void RotateLogs()
    {
        try
        {
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;

            Directory.CreateDirectory(_logDirectory);
            for (var index = MaxLogFiles - 1; index >= 1; index--)
            {
                var source = GetRotatedLogPath(_logDirectory, index - 1);
                var destination = GetRotatedLogPath(_logDirectory, index);

                if (index == MaxLogFiles - 1 && File.Exists(destination))
                {
                    File.Delete(destination);
                }

                if (File.Exists(source))
                {
                    File.Move(source, destination, true);
                }
            }
        }
        catch (IOException)
        {
            // Keep the app alive if rotation fails. The next write attempt can retry.
        }
        catch (UnauthorizedAccessException)
        {
            // Keep the app alive if rotation fails. The next write attempt can retry.
        }
    }

    private void CleanupLogs()
    {
        try
        {
            if (!Directory.Exists(_logDirectory))
            {
                return;
            }

            // The five names the rotation scheme uses; any other top-level "audiobridge*.log"
            // file, such as "audiobridge.7.log", is deleted.
            var allowedNames = Enumerable.Range(0, MaxLogFiles)
                .Select(index => Path.GetFileName(GetRotatedLogPath(_logDirectory, index)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var directory = new DirectoryInfo(_logDirectory);
            foreach (var file in directory.GetFiles("audiobridge*.log", SearchOption.TopDirectoryOnly))
            {
                if (!allowedNames.Contains(file.Name))
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (IOException)
                    {
                        // Another process is still using the file.
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Cleanup is best-effort.
                    }
                }
            }
        }
        catch (IOException)
        {
            // Cleanup is best-effort and retried on the next logger initialization.
        }
        catch (UnauthorizedAccessException)
        {
            // Cleanup is best-effort and retried on the next logger initialization.
        }
    }

    /// <summary>
    /// The primary location is the machine-wide common application data folder, falling back to a
    /// logs folder under the application base directory.
    /// </summary>
    private static string ResolveDirectory()
    {
        try
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrWhiteSpace(root))
            {
                return Path.Combine(root, "AudioBridge", "logs");
            }
        }
        catch (IOException)
        {
            // Fall through to the application base directory.
        }
        catch (UnauthorizedAccessException)
        {
            // Fall through to the application base directory.
        }

        return Path.Combine(AppContext.BaseDirectory, "logs");
    }

    /// <summary>
    /// Uses the per-user local application data folder; if this resolves to the same path as the
    /// primary directory, TrySwitchToFallback does nothing.
    /// </summary>
    private static string ResolveFallbackDirectory()
    {
        try
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(root))
            {
                return Path.Combine(root, "AudioBridge", "logs");
            }
        }
        catch (IOException)
        {
            // Fall through to the application base directory.
        }
        catch (UnauthorizedAccessException)
        {
            // Fall through to the application base directory.
        }

        return Path.Combine(AppContext.BaseDirectory, "logs");
    }

    private void ScheduleCleanup()
    {
        if (Interlocked.Exchange(ref _cleanupScheduled, 1) == 1)
        {
            return;
        }

        // Fire-and-forget: cleanup runs on the thread pool outside the lock and never reports
        // errors.
        _ = Task.Run(CleanupLogs);
    }

    private static bool TryWriteLastError(string directory, string content)
    {
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "last_error.txt"), content);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The active writer and paths are replaced only after the fallback writer opens; nulling
    /// candidateWriter after adoption keeps the finally block from disposing the writer now in use.
    /// </summary>
    private void TrySwitchToFallback()
    {
        if (_usingFallback || string.Equals(_logDirectory, _fallbackDirectory, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        StreamWriter? candidateWriter = null;
        try
        {
            if (TryCreateWriter(_fallbackDirectory, out candidateWriter))
            {
                _writer?.Dispose();
                _usingFallback = true;
                _writer = candidateWriter;
                candidateWriter = null;
                _logDirectory = _fallbackDirectory;
                _logFile = GetCurrentLogPath(_logDirectory);
                // Resetting the flag lets ScheduleCleanup run once more for the new directory.
                _cleanupScheduled = 0;
                ScheduleCleanup();
            }
        }
        finally
        {
            candidateWriter?.Dispose();
        }
    }

    private static bool TryCreateWriter(string directory, out StreamWriter? writer)
    {
        writer = null;
        try
        {
            Directory.CreateDirectory(directory);
            var currentLogFile = GetCurrentLogPath(directory);
            // Append mode creates the file if missing and adds to existing content; FileShare.Read
            // lets other processes read the log while it is open.
            var stream = new FileStream(currentLogFile, FileMode.Append, FileAccess.Write, FileShare.Read);
            writer = new StreamWriter(stream, Encoding.UTF8);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string GetCurrentLogPath(string directory)
    {
        return GetRotatedLogPath(directory, 0);
    }

    /// <summary>
    /// Index 0 maps to audiobridge.log and any other index n maps to audiobridge.n.log in the given
    /// directory.
    /// </summary>
    private static string GetRotatedLogPath(string directory, int index)
    {
        var fileName = index == 0 ? CurrentLogFileName : $"audiobridge.{index}.log";
        return Path.Combine(directory, fileName);
    }
}
