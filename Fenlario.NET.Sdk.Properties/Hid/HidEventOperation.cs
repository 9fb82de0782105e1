/*
 * Listens to a device's HID input reports and turns each matching one into a fresh Context holding
 * one value. Perform follows the device's connection list, merges the input-report streams of all
 * HID channels in the current connections, keeps reports whose usage is in the configured list,
 * decodes their bytes with the converter and stores the result under dst.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Comm.Hid;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Properties.Utilities;

namespace Fenlario.NET.Sdk.Properties.Hid;

internal class HidEventOperation : IOperation
{
    private readonly IByteConverter convert;
    private readonly string dst;
    private readonly IReadOnlyList<Usage> usages;

    public HidEventOperation(IReadOnlyList<Usage> usages, IByteConverter convert, string dst)
    {
        this.usages = usages;
        this.convert = convert;
        this.dst = dst;
    }

    public bool Matches(Report report)
    {
        return usages.Contains(report.Usage);
    }

    public IObservable<Context> Perform(Context ctx, IDevice device)
    {
        if (device.IsDongle())
        {
            // Dongles get a stream that never emits and never completes.
            return Observable.Never<Context>();
        }

        // Switch drops the previous connection set's report streams whenever the list changes, and
        // reports the converter decodes to null are skipped.
        return device.ConnectionList
            .Select(
                currentConnections => currentConnections.SelectChannel<IHidChannel>()
                    .Select(channel => channel.InputReports)
                    .Merge())
            .Switch()
            .Where(Matches)
            .SelectNotNull(
                inputReport => convert.Deserialize(inputReport.Data))
            .Select(
                res => new Context
                {
                    { dst, res }
                }
            );
    }

    public virtual IEnumerable<IOperation> Flatten()
    {
        return new[] { this };
    }
}
