/*
 * Polls a property on a timer and emits only changed values.
 */
using System;
using System.Reactive.Linq;

#nullable enable

namespace Fenlario.NET.Sdk.Properties.ChangeDetection;

internal sealed class PollingPropertyMonitor : IPropertyMonitor
{
    public IProperty Property { get; }
    public IObservable<PropertyUpdate> PropertyChanged { get; private set; }

    public PollingPropertyMonitor(IProperty property, PollingSchedule schedule)
    {
        Property = property;

        // Interval ticks one period after subscribing, so an interval of 10 s with an offset of
        // 2.5 s first reads at 12.5 s.
        PropertyChanged = Observable.Interval(schedule.Interval)
            .DelaySubscription(schedule.Offset)
            .SelectActualChanges(Property);
    }
}
