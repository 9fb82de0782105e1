using System;
using System.Reactive.Linq;

namespace Fenlario.NET.Sdk.Properties.ChangeDetection;

internal static class PropertyObservableExtensions
{
    /// <summary>
    /// Each indicator triggers an asynchronous Get. SelectMany can deliver results out of order
    /// when reads overlap.
    /// </summary>
    public static IObservable<PropertyUpdate> SelectActualChanges<T>(this IObservable<T> changeIndicator,
        IProperty property)
    {
        return changeIndicator.SelectMany(_ => property.Get()).SelectDistinctUpdates(property);
    }

    public static IObservable<PropertyUpdate> SelectDistinctUpdates(this IObservable<PropertyValue> propertyUpdate,
        IProperty property)
    {
        // Only consecutive duplicates are dropped, and this relies on PropertyValue equality.
        return propertyUpdate.DistinctUntilChanged()
            .Select(newValue => new PropertyUpdate(property, newValue));
    }
}
