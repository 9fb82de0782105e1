using System;
using System.Collections.Generic;
using System.Threading.Tasks;

#nullable enable

namespace Fenlario.NET.Sdk.Properties.ChangeDetection;

internal class PropertyMapWatcherFactory : IPropertyMapWatcherFactory
{
    private static readonly TimeSpan DefaultPollingInterval = TimeSpan.FromSeconds(10);

    private readonly IDeviceEventsController deviceEventsController;

    public PropertyMapWatcherFactory(IDeviceEventsController deviceEventsController)
    {
        this.deviceEventsController = deviceEventsController;
    }

    /// <summary>
    /// Creates an IPropertyMapWatcher instance and configures the property map to support property change notifications.
    /// If the device supports watchable properties and can inform about changes, you should use watchable properties.
    /// </summary>
    /// <param name="propertyMap">the property map to watch</param>
    /// <returns>an IPropertyMapWatcher</returns>
    public async Task<IPropertyMapWatcher> CreateFor(IPropertyMap propertyMap)
    {
        var monitors = new List<IPropertyMonitor>();
        // Asked once per map. When it returns false, no property uses change events.
        var configChangedEvents = await deviceEventsController.EnableConfigChangeEvents(propertyMap.Device);

        var pollingProperties = new List<IProperty>();
        foreach (var property in propertyMap.Values)
        {
            // Order of preference: device change events, then built-in watching, then polling.
            if (configChangedEvents && ChangeEventMonitor.TryCreate(property, out var monitor))
            {
                monitors.Add(monitor!);
            }
            else if (property.IsWatchable)
            {
                monitors.Add(new WatchablePropertyMonitor(property));
            }
            else
            {
                pollingProperties.Add(property);
            }
        }

        // Evenly spread out the poll requests over the poll interval to
        // avoid querying all properties simultaneously
        for (var i = 0; i < pollingProperties.Count; i++)
        {
            // Offsets are i·interval/n. With 4 properties and 10 s they are 0, 2.5, 5 and 7.5 s.
            var offsetMilliseconds = i * DefaultPollingInterval.TotalMilliseconds / pollingProperties.Count;
            var offset = TimeSpan.FromMilliseconds(offsetMilliseconds);
            var schedule = new PollingSchedule(DefaultPollingInterval, offset);
            monitors.Add(new PollingPropertyMonitor(pollingProperties[i], schedule));
        }

        return new PropertyMapWatcher(propertyMap.Device, monitors);
    }
}
