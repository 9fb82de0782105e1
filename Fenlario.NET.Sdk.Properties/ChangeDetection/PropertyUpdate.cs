/*
 * Immutable pairing of a property with a newly read value; Name is taken from the property on each
 * access.
 */
using Fenlario.NET.Sdk.Core.Types;

#nullable enable

namespace Fenlario.NET.Sdk.Properties.ChangeDetection;

public class PropertyUpdate
{
    public PropertyUpdate(IProperty property, PropertyValue newValue)
    {
        Property = property;
        NewValue = newValue;
    }

    public string Name => Property.Name;

    public IProperty Property { get; }

    public PropertyValue NewValue { get; }
}
