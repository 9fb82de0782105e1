/*
 * Adds timeouts to tasks by racing each task against a delay; the overloads without a callback
 * throw TimeoutException when the delay wins.
 */
namespace Fenlario.NET.Sdk.ToolsAndHelpers
{
    [Obsolete("Task extensions have been moved to the Utilities library, please use that version instead")]
    public static class TaskExtensions
    {
        public static Task TimeoutAfter(this Task task, TimeSpan timeout) => task.TimeoutAfter(timeout, () =>
        {
            throw new TimeoutException();
        });

        public static async Task TimeoutAfter(this Task task, TimeSpan timeout, Action onTimeout)
        {
            // Inside an async method, this ArgumentNullException surfaces through the returned
            // task, not at the call.
            if (onTimeout is null)
            {
                throw new ArgumentNullException(nameof(onTimeout));
            }

            // Whichever finishes first decides, and the original task is not cancelled, so it
            // keeps running after a timeout.
            var completedTask = await Task.WhenAny(task, Task.Delay(timeout));

            if (completedTask == task)
            {
                // Awaiting the finished task rethrows its exception, if any, instead of leaving it
                // inside the task.
                await task;
            }
            else
            {
                onTimeout();
            }
        }

        public static Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout) => task.TimeoutAfter(timeout, () =>
        {
            throw new TimeoutException();
        });

        public static async Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout, Func<T> onTimeout)
        {
            if (onTimeout is null)
            {
                throw new ArgumentNullException(nameof(onTimeout));
            }

            var completedTask = await Task.WhenAny(task, Task.Delay(timeout));

            if (completedTask == task)
            {
                return await task;
            }

            // For example, a 5-second task with a 2-second timeout returns onTimeout's value after
            // about 2 seconds.
            return onTimeout();
        }
    }
}
