/*
 * Turns on, turns off and checks a per-user Windows Run registry entry that starts this executable
 * with --start --minimized. The constructor builds the command string once, and all three methods
 * use it. Read failures are logged and reported as disabled, while write failures are logged and
 * rethrown.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;

namespace AudioBridge.App.Services;

internal sealed class AutostartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string EntryName = "AudioBridge";
    private readonly Action<string> _log;
    private readonly string _command;

    public AutostartService(Action<string>? log)
    {
        _log = log ?? (_ => { });
        // Falls back to the main module's file name when ProcessPath is null; construction fails
        // if neither yields an existing file.
        var executablePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            throw new InvalidOperationException("Unable to determine executable file path.");
        }

        // The path is quoted so paths with spaces stay one argument, and IsEnabled compares
        // against this exact string.
        _command = FormattableString.Invariant($"\"{executablePath}\" --start --minimized");
    }

    public bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            // A missing key, a non-string value or a blank value all count as disabled.
            if (key?.GetValue(EntryName) is not string value || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // An entry pointing to another path or with other arguments reads as disabled,
            // ignoring only letter case.
            return value.Equals(_command, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            _log($"Unable to read autostart status: {ex.Message}");
            return false;
        }
    }

    public void Enable()
    {
        try
        {
            // CreateSubKey creates the Run key if it is absent.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            key?.SetValue(EntryName, _command);
            _log("Autostart enabled.");
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            _log($"Unable to enable autostart: {ex.Message}");
            // Unlike IsEnabled, write failures reach the caller after logging.
            throw;
        }
    }

    public void Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing key or value is not an error, so disabling twice is harmless.
            key?.DeleteValue(EntryName, throwOnMissingValue: false);
            _log("Autostart disabled.");
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            _log($"Unable to disable autostart: {ex.Message}");
            throw;
        }
    }
}
