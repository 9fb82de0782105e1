using System.Drawing;
using System.IO;

namespace AudioBridge.App.Utilities;

internal static class AppIconHelper
{
    /// <summary>
    /// The icon of the running executable, so the tray shows the program's own icon; null when it
    /// cannot be read, and the caller then uses the system's application icon.
    /// </summary>
    public static Icon? GetApplicationIcon()
    {
        try
        {
            var executablePath = Environment.ProcessPath;
            return string.IsNullOrWhiteSpace(executablePath) ? null : Icon.ExtractAssociatedIcon(executablePath);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
