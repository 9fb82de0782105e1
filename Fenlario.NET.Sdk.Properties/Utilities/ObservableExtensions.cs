/*
 * Null-handling operators for Rx streams.
 */
using System;
using System.Reactive.Linq;

namespace Fenlario.NET.Sdk.Properties.Utilities;

internal static class ObservableExtensions
{
    public static IObservable<TOut> SelectNotNull<TSource, TOut>(
        this IObservable<TSource> source,
        Func<TSource, TOut?> selector
    ) where TOut : class
    {
        // Null results of the selector are dropped, so the output can have fewer elements than the
        // input.
        return source.Select(selector)
            .Where(e => e != null)
            .Select(e => e!);
    }

    public static IObservable<TSource> AssertNotNull<TSource>(
        this IObservable<TSource?> source,
        Func<Exception> errorGenerator
    )
    {
        // A null element ends the stream with the exception from errorGenerator, created at that
        // moment; other elements pass through unchanged.
        return source.Select(
            value =>
            {
                if (value == null)
                {
                    throw errorGenerator();
                }

                return value;
            }
        )!;
    }
}
