/*
 * Merges the update streams of all given property monitors into a single observable that ends when
 * the device disconnects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Core.Types;

#nullable enable

namespace Fenlario.NET.Sdk.Properties.ChangeDetection;

internal sealed class PropertyMapWatcher : IPropertyMapWatcher
{
    private readonly IReadOnlyList<IPropertyMonitor> propertyMonitors;

    public PropertyMapWatcher(IDevice device, IEnumerable<IPropertyMonitor> propertyMonitors)
    {
        // ToArray enumerates the incoming sequence only once.
        this.propertyMonitors = propertyMonitors.ToArray();

        // With no monitors, the merged stream completes at once. Otherwise TakeUntil completes it
        // and unsubscribes every monitor on the first disconnect signal.
        PropertyChanges = Observable
            .Merge(this.propertyMonitors.Select(monitor => monitor.PropertyChanged))
            .TakeUntil(device.OnDisconnect);
    }


    public IObservable<PropertyUpdate> PropertyChanges { get; }
}
