using System;
using System.Reactive.Linq;

namespace Fenlario.NET.Sdk.Properties.ChangeDetection;

internal static class PropertyObservableExtensions
{
    /// <summary>
    /// Each indicator triggers an asynchronous Get. Concat runs the reads one after another, so
    /// results arrive in indicator order and an older read never ends up as the current value.
    /// </summary>
    public static IObservable<PropertyUpdate> SelectActualChanges<T>(this IObservable<T> changeIndicator,
        IProperty property)
    {
        return changeIndicator.Select(_ => Observable.FromAsync(() => property.Get())).Concat().SelectDistinctUpdates(property);
    }

    public static IObservable<PropertyUpdate> SelectDistinctUpdates(this IObservable<PropertyValue> propertyUpdate,
        IProperty property)
    {
        // Only consecutive duplicates are dropped, and this relies on PropertyValue equality.
        return propertyUpdate.DistinctUntilChanged()
            .Select(newValue => new PropertyUpdate(property, newValue));
    }
}
