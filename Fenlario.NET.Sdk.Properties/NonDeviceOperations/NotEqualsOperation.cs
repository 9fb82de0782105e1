/*
 * Stores the negated comparer result as a JSON boolean under the output name, so values of
 * different kinds, such as "1" and 1, give true; unsupported kinds still throw from the comparer.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Properties.NonDeviceOperations;

internal class NotEqualsOperation : IOperation
{
    private readonly EqualityComparer comparer;
    private readonly string output;

    public NotEqualsOperation(EqualityComparer comparer, string output)
    {
        this.comparer = comparer;
        this.output = output;
    }

    public IEnumerable<IOperation> Flatten()
    {
        return new[] { this };
    }

    public IObservable<Context> Perform(Context ctx, IDevice device)
    {
        ctx[output] = JsonValue.Create(!comparer.IsSatisfiedIn(ctx));
        return Observable.Return(ctx);
    }
}
