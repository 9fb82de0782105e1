/*
 * Payload-free event tagged "device-scan-complete", signalling that a device scan has finished.
 */
namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

public class EventDeviceScanComplete : EventBase
{
    public const string EventKey = "device-scan-complete";

    public EventDeviceScanComplete()
    {
        Event = EventKey;
    }
}
