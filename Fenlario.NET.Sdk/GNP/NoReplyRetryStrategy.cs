/*
 * Retries GNP operations that failed for transient reasons, waiting longer between each attempt.
 * An exception counts as retryable if it is a reply timeout, a TransmitFailed NACK, a device
 * disconnect whose inner exception is retryable, or if it matches one of the extra predicates.
 * Retry runs the loop directly on tasks. Strategy applies the same policy as a function that maps
 * a stream of failures to a stream of delay signals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.Utilities;

namespace Fenlario.NET.Sdk.GNP
{
    internal class NoReplyRetryStrategy : IRetryStrategy
    {
        /// <summary>
        /// Allows 3 retries, so up to 4 attempts in all, with no extra predicates.
        /// </summary>
        internal static readonly NoReplyRetryStrategy Default = new(3, TimeSpan.FromMilliseconds(500), Array.Empty<Func<Exception, bool>>());

        private readonly int _maxRetryAttempts;
        private readonly TimeSpan _initialTimeout;
        private readonly IReadOnlyCollection<Func<Exception, bool>> _retryAfter;

        public NoReplyRetryStrategy(int maxRetryAttempts, TimeSpan initialTimeout, IReadOnlyCollection<Func<Exception, bool>> additions)
        {
            _maxRetryAttempts = maxRetryAttempts;
            _initialTimeout = initialTimeout;

            _retryAfter = additions;
        }

        /// <summary>
        /// Adds the given NACK to the standard retryable cases, with the same counts and delays as
        /// Default.
        /// </summary>
        internal static NoReplyRetryStrategy RetryAfter(NackSubcommand nack)
        {
            return new NoReplyRetryStrategy(3, TimeSpan.FromMilliseconds(500), [
                ex => ex is NackException exNack && exNack.Nack == nack
            ]);
        }

        /// <summary>
        /// Adapts a non-generic task to the generic loop; the returned 0 is discarded.
        /// </summary>
        public Task Retry(Func<Task> task)
        {
            return Retry(async () =>
            {
                await task();
                return 0;
            });
        }

        public async Task<T> Retry<T>(Func<Task<T>> task)
        {
            var retries = 0;
            while (true)
            {
                try
                {
                    return await task();
                }
                catch (Exception ex)
                {
                    // The delay is retries squared times the initial timeout, so with 500 ms the
                    // waits are 500, 2000 and 4500 ms, and the fourth failure rethrows. A
                    // non-retryable exception is rethrown on its first failure.
                    retries++;
                    if (!RetryAfter(ex) || retries > _maxRetryAttempts)
                    {
                        throw;
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(retries * retries * _initialTimeout.TotalMilliseconds));
                }
            }
        }

        public Func<IObservable<Exception>, IObservable<long>> Strategy()
        {
            return (attempts) =>
            {
                return attempts.SelectMany((ex, counter) =>
                {
                    if (!RetryAfter(ex))
                    {
                        return Observable.Throw<long>(ex);
                    }

                    // The index from SelectMany starts at 0, so the first failure is attempt 1 and
                    // the delays match Retry; Observable.Throw ends the retry with that exception.
                    var attempt = counter + 1;

                    return attempt > _maxRetryAttempts
                        ? Observable.Throw<long>(ex)
                        : Observable.Timer(TimeSpan.FromMilliseconds(attempt * attempt * _initialTimeout.TotalMilliseconds));
                });
            };
        }

        private bool RetryAfter(Exception ex)
        {
            return StandardRetryAfter(ex) || _retryAfter.Any(a => a(ex));
        }

        private static bool StandardRetryAfter(Exception ex)
        {
            return ex switch
            {
                ReplyTimeoutException _ => true,
                NackException nackEx => nackEx.Nack switch
                {
                    NackSubcommand.TransmitFailed => true,
                    _ => false,
                },
                DeviceDisconnectedException exDisconnected when exDisconnected.InnerException != null => StandardRetryAfter(exDisconnected.InnerException),
                _ => false,
            };
        }
    }
}
