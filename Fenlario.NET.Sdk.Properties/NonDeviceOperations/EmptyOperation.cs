/*
 * Does nothing: Perform emits the incoming context once, unchanged, and one shared instance is
 * created on first access to Instance.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Properties.NonDeviceOperations;

internal class EmptyOperation : IOperation
{
    private static IOperation? lazyInstance;

    public IObservable<Context> Perform(Context ctx, IDevice device)
    {
        return Observable.Return(ctx);
    }

    public static IOperation Instance => lazyInstance ?? (lazyInstance = new EmptyOperation());

    public IEnumerable<IOperation> Flatten()
    {
        return new[] { this };
    }
}
