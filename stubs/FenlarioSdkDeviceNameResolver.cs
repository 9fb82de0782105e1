// Stand-in: the real resolver asks the Fenlario headset SDK, running against a connected headset,
// for the product name the headset reports. That SDK stays out of the build (see README), so this
// stand-in names no device and every device keeps its Windows name.
namespace AudioBridge.Core.Services;

/// <summary>
/// Stand-in for the Fenlario SDK name lookup; it never resolves a name.
/// </summary>
internal sealed class FenlarioSdkDeviceNameResolver
{
    private readonly FileLogger _logger;
    private int _loggedOnce;

    public FenlarioSdkDeviceNameResolver(FileLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Always null, which DeviceService reads as "no preferred name".
    /// </summary>
    public string? TryResolvePreferredName(string? vendorId, string? productId, string friendlyName)
    {
        if (Interlocked.Exchange(ref _loggedOnce, 1) == 0)
        {
            _logger.Log("Fenlario SDK not available; devices keep their Windows names");
        }

        return null;
    }
}
