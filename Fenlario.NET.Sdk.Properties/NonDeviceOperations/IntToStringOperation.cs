/*
 * Reads a mandatory variable as an int and stores its decimal text under the output name, so 42
 * becomes "42".
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Properties.NonDeviceOperations;

internal class IntToStringOperation : IOperation
{
    private string input;
    private string output;
    private JsonNode? definition;

    public IntToStringOperation(string inputVariable, string output, JsonNode? definition)
    {
        this.input = inputVariable;
        this.output = output;
        this.definition = definition;
    }

    public IEnumerable<IOperation> Flatten()
    {
        return new[] { this };
    }

    public IObservable<Context> Perform(Context ctx, IDevice device)
    {
        JsonNode? inp = ctx.GetMandatory(input, definition);
        // The node must hold a number readable as int; a string or fractional value fails here
        // rather than being converted.
        var res = inp!.GetValue<int>();
        ctx[output] = res.ToString();
        return Observable.Return(ctx);
    }
}
