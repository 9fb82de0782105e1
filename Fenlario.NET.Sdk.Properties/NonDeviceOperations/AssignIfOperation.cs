/*
 * Chooses between two context variables by a boolean condition variable and stores the chosen node
 * under the output name. The condition and both branch variables are all read with GetMandatory
 * before the test, so both branches must exist even though only one is used.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Text.Json.Nodes;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Properties.NonDeviceOperations;

internal class AssignIfOperation : IOperation
{
    private readonly JsonNode? definition;
    private readonly string condition;
    private readonly string thenVarName;
    private readonly string elseVarName;
    private readonly string output;

    public AssignIfOperation(string condition, string thenVarName, string elseVarName, string output,
        JsonNode? definition)
    {
        this.condition = condition;
        this.thenVarName = thenVarName;
        this.elseVarName = elseVarName;
        this.output = output;
        this.definition = definition;
    }

    public IEnumerable<IOperation> Flatten()
    {
        return new[] { this };
    }

    public IObservable<Context> Perform(Context ctx, IDevice device)
    {
        JsonNode? conditionVar = ctx.GetMandatory(condition, definition);
        JsonNode then = ctx.GetMandatory(thenVarName, definition);
        JsonNode @else = ctx.GetMandatory(elseVarName, definition);
        // Example: condition true, then holding 1 and else holding 2 gives output 1.
        if (conditionVar.GetVariableAs<bool>(definition))
        {
            ctx[output] = then;
        }
        else
        {
            ctx[output] = @else;
        }

        return Observable.Return(ctx);
    }
}
