using AudioBridge.Core.Services;

namespace AudioBridge.Core;

public static class LicensePaths
{
    public const string LicenseFileName = "license.json";

    /// <summary>
    /// Beside the settings file, so one folder holds everything the program keeps.
    /// </summary>
    public static string LicenseFilePath =>
        Path.Combine(Path.GetDirectoryName(new ConfigStore(_ => { }).Path) ?? AppContext.BaseDirectory, LicenseFileName);
}
