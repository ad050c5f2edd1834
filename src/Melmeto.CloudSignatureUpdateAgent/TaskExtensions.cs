/*
 * Adapts a plain Task to a Task<T> whose outcome mirrors it, and wraps task-returning delegates
 * the same way.
 */
#region Usings

using System;
using System.Threading.Tasks;

#endregion

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal static class TaskExtensions
    {
        /// <summary>
        /// A task that is already a Task&lt;T&gt; is returned as is, with its own result. Otherwise
        /// a fault passes on the inner exceptions, cancellation passes on as cancellation, and
        /// success gives default(T). ExecuteSynchronously runs the continuation on the thread that
        /// completes task.
        /// </summary>
        public static Task<T> TaskToTaskT<T>(this Task task)
        {
            if (task is Task<T> tT)
            {
                return tT;
            }

            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();

            task.ContinueWith(t =>
            {
                if (t.IsFaulted && t.Exception != null)
                {
                    tcs.TrySetException(t.Exception.InnerExceptions);
                }
                else if (t.IsCanceled)
                {
                    tcs.TrySetCanceled();
                }
                else
                {
                    tcs.TrySetResult(default(T));
                }
            }, TaskContinuationOptions.ExecuteSynchronously);

            return tcs.Task;
        }

        public static Func<Task<T>> ToAsyncFunc<T>(this Func<Task> actionAsync)
        {
            // Each call of the returned delegate starts actionAsync again.
            return () => actionAsync().TaskToTaskT<T>();
        }
    }
}
