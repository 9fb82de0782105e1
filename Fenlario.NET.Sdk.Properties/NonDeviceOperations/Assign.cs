/*
 * Copies one context variable into another through a converter, which defaults to
 * JsonExtensions.Clone when none is given.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Properties.NonDeviceOperations;

internal class Assign : IOperation
{
    private readonly string from;
    private readonly Func<JsonNode?, JsonNode?> convert;
    private readonly string to;

    public Assign(string from, string to, Func<JsonNode?, JsonNode?>? convert = null)
    {
        this.from = from;
        this.to = to;
        this.convert = convert ?? JsonExtensions.Clone;
    }

    public IObservable<Context> Perform(Context ctx, IDevice device)
    {
        // Any value already under the target name is overwritten; the context is changed in place
        // and emitted once.
        ctx[to] = convert(ctx[from]);
        return Observable.Return(ctx);
    }

    public IEnumerable<IOperation> Flatten()
    {
        return new[] { this };
    }
}
