/*
 * Persists a BridgeConfiguration as indented JSON at a path given at construction or derived from
 * machine-wide or per-user app data. Load falls back to a default configuration when the file is
 * missing, unreadable or malformed. TrySave reports I/O and access failures through its out
 * parameter, and Save rethrows them. Each write goes to a temporary file first and is then swapped
 * in.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using AudioBridge.Core.Models;

namespace AudioBridge.Core.Services;

public sealed class ConfigStore
{
    private readonly string _path;
    private readonly Action<string> _log;
    /// <summary>
    /// Web defaults write camelCase names; case-insensitive reading also accepts other casings.
    /// </summary>
    private readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public ConfigStore(Action<string> log, string? overridePath = null)
    {
        _log = log;
        _path = overridePath ?? GetDefaultPath();
    }

    public string Path => _path;

    public BridgeConfiguration Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                var json = File.ReadAllText(_path);
                // A file holding the JSON literal null also yields defaults.
                return JsonSerializer.Deserialize<BridgeConfiguration>(json, _options) ?? new BridgeConfiguration();
            }
        }
        catch (IOException ex)
        {
            _log($"Config load failed: {ex}");
        }
        catch (JsonException ex)
        {
            _log($"Config load failed: {ex}");
        }
        catch (UnauthorizedAccessException ex)
        {
            _log($"Config load failed: {ex}");
        }

        return new BridgeConfiguration();
    }

    public void Save(BridgeConfiguration config)
    {
        if (!TrySave(config, out var error))
        {
            if (error is not null)
            {
                // Rethrows the captured exception with its original stack trace instead of
                // wrapping it.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }

            throw new IOException($"Config save failed: {_path}");
        }
    }

    public bool TrySave(BridgeConfiguration config, out Exception? error)
    {
        ArgumentNullException.ThrowIfNull(config);
        error = null;

        try
        {
            var directory = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The timestamp is set on the caller's object before writing, so it changes even if
            // the write then fails.
            config.LastUpdatedUtc = DateTimeOffset.UtcNow;
            var json = JsonSerializer.Serialize(config, _options);
            WriteAllTextAtomically(_path, json);
            _log($"Config saved to {_path}");
            return true;
        }
        catch (IOException ex)
        {
            _log($"Config save failed: {ex}");
            error = ex;
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            _log($"Config save failed: {ex}");
            error = ex;
            return false;
        }
    }

    private static string GetDefaultPath()
    {
        // Prefers the machine-wide application data folder if it exists, then the per-user local
        // one, then the app's own directory; the file ends up under AudioBridge/config.json in
        // that base.
        static string ResolveBase()
        {
            try
            {
                var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrWhiteSpace(programData) && Directory.Exists(programData))
                {
                    return programData;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(localAppData))
            {
                return localAppData;
            }

            return AppContext.BaseDirectory;
        }

        return System.IO.Path.Combine(ResolveBase(), "AudioBridge", "config.json");
    }

    private static void WriteAllTextAtomically(string path, string content)
    {
        var directory = System.IO.Path.GetDirectoryName(path);
        var fileName = System.IO.Path.GetFileName(path);

        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = AppContext.BaseDirectory;
        }

        // The temp file lives beside the target so the replace or move stays on one volume; the
        // GUID keeps concurrent saves from colliding, and CreateNew fails rather than reuse an
        // existing file.
        var tempPath = System.IO.Path.Combine(directory, $".{fileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            var fileOptions = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                BufferSize = 4096,
                Options = FileOptions.WriteThrough
            };

            using (var fileStream = new FileStream(tempPath, fileOptions))
            using (var writer = new StreamWriter(fileStream, Encoding.UTF8))
            {
                // Encoding.UTF8 emits a byte order mark, which File.ReadAllText in Load strips;
                // Flush(true) forces the bytes to disk before the swap.
                writer.Write(content);
                writer.Flush();
                fileStream.Flush(true);
            }

            if (File.Exists(path))
            {
                // File.Replace needs an existing target and keeps no backup here, hence the Move
                // branch for a first save.
                File.Replace(tempPath, path, null);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
        finally
        {
            // Removes a temp file left behind by a failed write or swap; a successful Replace or
            // Move has already consumed it.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }
}
