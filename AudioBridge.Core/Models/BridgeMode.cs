namespace AudioBridge.Core.Models;

public enum BridgeMode
{
    /// <summary>
    /// First so it is the default of a new or older settings file.
    /// </summary>
    OneWay,
    BiDirectional,
}
