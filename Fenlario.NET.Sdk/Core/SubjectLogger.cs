/*
 * Forwards log events at or below a level threshold to a subject whose output is replayed, so a
 * subscriber arriving late still receives the most recent ten events.
 */
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Logging;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Fenlario.NET.Sdk.Core
{
    internal sealed class SubjectLogger: ILogger, ILogSource, IApiLogger, IDisposable
    {
        private const int LogEntriesToReplay = 10;

        public SubjectLogger(LogLevel minLevel)
        {
            // The subject field initializer has already run here, and connecting at once starts
            // buffering before anyone subscribes.
            var connectableEvents = this.subject.Replay(LogEntriesToReplay);
            this.subscription = connectableEvents.Connect();
            this.Events = connectableEvents;
            this.minLevel = minLevel;
        }

        public IObservable<LogEvent> Events { get; }
        public void Write(LogEvent logEvent)
        {
            // An event passes when its level value is less than or equal to minLevel.
            if (logEvent.Level <= this.minLevel)
            {
                this.subject.OnNext(logEvent);
            }
        }

        public void Dispose()
        {
            this.subscription.Dispose();
            this.subject.Dispose();
        }

        private readonly IDisposable subscription;
        private readonly LogLevel minLevel;
        private readonly Subject<LogEvent> subject = new Subject<LogEvent>();
    }
}
