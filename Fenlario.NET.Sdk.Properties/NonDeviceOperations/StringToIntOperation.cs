/*
 * Parses a mandatory string variable as an integer and stores the number under the output name.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Properties.NonDeviceOperations;

internal class StringToIntOperation : IOperation
{
    private string input;
    private string output;
    private JsonNode? definition;

    public StringToIntOperation(string inputVariable, string output, JsonNode? definition)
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
        // The variable must hold a JSON string; a number node fails here before any parsing.
        var str = inp!.GetValue<string>();
        // Uses the current culture and allows surrounding whitespace and a sign, so " -7 " gives
        // -7; "1.5", "abc" or values outside the int range throw with the variable name and text.
        if (!int.TryParse(str, out int res))
        {
            throw new PropertyValueException($"The value in '{input}' is not a number: '{str}'");
        }

        ctx[output] = res;
        return Observable.Return(ctx);
    }
}
