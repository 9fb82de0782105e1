/*
 * Runs operations in order, each receiving the context emitted by the one before.
 */
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Properties;

internal class SequentialOperation : IOperation
{
    private readonly IOperation[] operations;

    public SequentialOperation(params IOperation[] operations) => this.operations = operations;

    /// <summary>
    /// SelectMany runs each later operation once per context the previous one emits; with no
    /// operations, the input context is returned unchanged.
    /// </summary>
    public IObservable<Context> Perform(Context context, IDevice device) =>
        operations.Aggregate(
            Observable.Return(context),
            (acc, op) => acc.SelectMany(ctx => op.Perform(ctx, device)));

    public IEnumerable<IOperation> Flatten() => operations.SelectMany(op => op.Flatten());
}
