/*
 * Holds up the pipeline: Perform emits the unchanged context once, after WaitTime has passed.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Core.Types;

namespace Fenlario.NET.Sdk.Properties.NonDeviceOperations;

internal class Wait : IOperation
{
    public Wait(uint timeMs)
    {
        // Example: 1500 becomes 1.5 seconds; uint rules out negative delays.
        WaitTime = TimeSpan.FromMilliseconds(timeMs);
    }

    public TimeSpan WaitTime { get; }

    public IObservable<Context> Perform(Context ctx, IDevice device)
    {
        return Observable.Return(ctx)
            .Delay(WaitTime);
    }

    public IEnumerable<IOperation> Flatten()
    {
        return new[] { this };
    }
}
