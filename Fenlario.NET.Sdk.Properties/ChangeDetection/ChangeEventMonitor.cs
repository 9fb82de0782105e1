/*
 * Turns device config-change events into property updates. TryCreate collects the Config
 * subcommands read by the property's GnpRead steps. It returns false for non-internal properties
 * or when there are none, so the caller can choose another monitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.Properties.Gnp;

namespace Fenlario.NET.Sdk.Properties.ChangeDetection;

internal sealed class ChangeEventMonitor : IPropertyMonitor
{
    public ChangeEventMonitor(IDefaultGnpChannel gnpChannel, IProperty property, IReadOnlyList<Subcommand> subcommands)
    {
        Property = property;

        // Packets that are not config-change events parse to null and are dropped, along with
        // events that name none of these subcommands. Each remaining event triggers a fresh read,
        // and the value is emitted only when it changed.
        PropertyChanged = gnpChannel.Events
            .Select(ConfigChangeEvent.TryParse)
            .Where(changeEvent => changeEvent != null && changeEvent.ContainsAny(subcommands))
            .SelectActualChanges(Property);
    }

    public static bool TryCreate(IProperty publicProperty, out ChangeEventMonitor? monitor)
    {
        monitor = null;
        if (publicProperty is not IPropertyInternal property)
        {
            return false;
        }

        var gnpChannel = property.Device.GetDefaultGnpChannel();

        var subcommandsToMonitor = property.ReadOperation
            .Flatten()
            .OfType<GnpRead>()
            .Where(read => read.Subcommand.Command == Command.Config)
            .Select(read => read.Subcommand)
            .ToList();

        if (subcommandsToMonitor.Count == 0)
            return false;

        monitor = new ChangeEventMonitor(gnpChannel, property, subcommandsToMonitor);
        return true;
    }

    public IProperty Property { get; }
    public IObservable<PropertyUpdate> PropertyChanged { get; }
}
