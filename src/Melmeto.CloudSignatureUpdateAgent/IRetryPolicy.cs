/*
 * Runs an action again after failures, calling onBackoff with the exception, delay and attempt
 * number before each wait, until cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal interface IRetryPolicy
    {
        Task RetryAsync(
            Func<Task> actionAsync,
            Action<Exception, TimeSpan, int> onBackoff,
            CancellationToken cancel);

        Task<T> RetryAsync<T>(
            Func<Task<T>> actionAsync,
            Action<Exception, TimeSpan, int> onBackoff,
            CancellationToken cancel);
    }
}
