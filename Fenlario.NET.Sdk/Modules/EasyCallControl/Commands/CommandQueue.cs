/*
 * Runs asynchronous commands strictly one after another, in the order they were pushed.
 * PushToQueue wraps each command with its own TaskCompletionSource and feeds it into a subject.
 * The subject's single subscription awaits each item before starting the next, and it stops at
 * teardown. Callers await the returned task, which completes or faults when their own command
 * finishes.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl.Commands
{
    internal sealed class CommandQueue : IDisposable
    {
        private sealed class QueueItem
        {
            private Func<Task> command;
            /// <summary>
            /// Completed by Execute with true on success, or faulted with the command's exception.
            /// </summary>
            private TaskCompletionSource<bool> taskCompletion;

            public QueueItem(Func<Task> command, TaskCompletionSource<bool> taskCompletion)
            {
                this.command = command;
                this.taskCompletion = taskCompletion;
            }

            public async Task Execute()
            {
                try
                {
                    await command();
                    taskCompletion.TrySetResult(true);
                }
                catch (Exception exception)
                {
                    // Every failure faults the caller's task and stays out of the Rx pipeline, which
                    // it would end, leaving later tasks never completing. Callers see only SDK
                    // exceptions, so any other one is wrapped.
                    if (exception is FenlarioException)
                    {
                        taskCompletion.TrySetException(exception);
                        return;
                    }
                    taskCompletion.TrySetException(new UnexpectedException(exception.Message, exception));
                }
            }
        }

        /// <summary>
        /// Items travel through this subject; the subscription set up in the constructor is its
        /// only consumer.
        /// </summary>
        private readonly Subject<QueueItem> queue = new();
        private readonly ITeardownHandler teardownHandler;
        private readonly IDisposable queueSubscription;
        private bool disposed;

        public CommandQueue(ITeardownHandler teardownHandler)
        {
            this.teardownHandler = teardownHandler;
            // Concat subscribes to the next FromAsync only after the previous one completes, so
            // commands never overlap. TakeUntil ends the whole pipeline when OnTeardown fires.
            queueSubscription = queue
                .Select(item => Observable.FromAsync(() => item.Execute()))
                .Concat()
                .TakeUntil(this.teardownHandler.OnTeardown)
                .Subscribe();
        }

        public void Dispose()
        {
            if (disposed)
                return;
            // Setting the flag first makes a second Dispose a no-op.
            disposed = true;

            queueSubscription.Dispose();
            queue.Dispose();
        }

        /// <summary>
        /// Synchronous commands run inside the queue like the others; an exception they throw is
        /// turned into a faulted task by Execute.
        /// </summary>
        public Task PushToQueue(Action command)
        {
            return PushToQueue(() =>
            {
                command();

                return Task.CompletedTask;
            });
        }

        public Task PushToQueue(Func<Task> command)
        {
            var taskCompletion = new TaskCompletionSource<bool>();

            try
            {
                // When CheckActive throws, nothing is queued and the caller gets a task already
                // faulted with that exception.
                teardownHandler.CheckActive();
            }
            catch (Exception exception)
            {
                taskCompletion.TrySetException(exception);
                return taskCompletion.Task;
            }

            var queueItem = new QueueItem(command, taskCompletion);

            // The item runs on the subscription, after every item pushed before it.
            queue.OnNext(queueItem);

            return taskCompletion.Task;
        }
    }
}
