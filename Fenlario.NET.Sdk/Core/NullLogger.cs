/*
 * A logger that discards every write; its Events stream never emits or completes, and the private
 * constructor leaves Instance as the only object.
 */
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Logging;
using System;

namespace Fenlario.NET.Sdk.Core
{
    internal sealed class NullLogger: ILogger, ILogSource, IApiLogger
    {
        private NullLogger() { }

        public static readonly ILogger Instance = new NullLogger();

        public IObservable<LogEvent> Events => System.Reactive.Linq.Observable.Never<LogEvent>();

        public void Write(LogEvent logEvent)
        {
            // Do nothing
        }
    }
}
