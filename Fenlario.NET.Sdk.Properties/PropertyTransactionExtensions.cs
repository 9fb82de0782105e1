using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Properties;

/// <summary>
/// Extension methods for <see cref="IPropertyTransaction"/>
/// </summary>
public static class PropertyTransactionExtensions
{
    /// <summary>
    /// Translates the provided <see cref="IProperty"/> to a property name, using <see cref="IProperty.Name"/>, and then invokes <see cref="IPropertyTransaction.Set"/>.
    /// </summary>
    /// <param name="transaction">The property transaction</param>
    /// <param name="property">The target property</param>
    /// <param name="value">The value to assign to the target property</param>
    public static IPropertyTransaction Set(this IPropertyTransaction transaction, IProperty property, PropertyValue value) => transaction.Set(property.Name, value);
}
