using System;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Properties;
using Melmeto.CloudSignatureUpdateAgent.Time;

namespace Melmeto.CloudSignatureUpdateAgent
{
    /// <summary>
    /// Applies custom retry behaviour for some criteria.
    /// </summary>
    internal sealed class RetryPolicy : IRetryPolicy
    {
        private readonly IRetryStrategy _strategy;
        private readonly ITimeProvider _time;

        /// <summary>
        /// Creates an object that provides retry functionality through the strategy it is
        /// provided.
        /// </summary>
        /// <param name="strategy">Defines the criteria used to check retry conditions.</param>
        /// <param name="time">Something to cause the retry delay.</param>
        public RetryPolicy(IRetryStrategy strategy, ITimeProvider time)
        {
            _strategy = strategy;
            _time = time;
        }

        /// <summary>
        /// Performs the <paramref name="actionAsync"/>. If it throws an exception
        /// and the <see cref="_strategy"/> says that should be retried, the
        /// <paramref name="actionAsync"/> is performed again until it succeeds.
        /// </summary>
        /// <param name="actionAsync">The operation to perform.</param>
        /// <param name="onBackoff">Called whenever a retry will occur.</param>
        /// <param name="cancel">Cancels the retry.</param>
        /// <returns>A <see cref="Task"/> that may be observed for completion,
        /// see <see cref="Task.IsCompleted"/>, and that becomes complete when
        /// the <paramref name="actionAsync"/> is successfully completed.</returns>
        public Task RetryAsync(Func<Task> actionAsync, Action<Exception, TimeSpan, int> onBackoff,
            CancellationToken cancel)
        {
            return RetryAsync<object>(actionAsync.ToAsyncFunc<object>(), onBackoff, cancel);
        }

        /// <summary>
        /// Performs the <paramref name="actionAsync"/>. If it throws an exception
        /// and the <see cref="_strategy"/> says that should be retried, the
        /// <paramref name="actionAsync"/> is performed again until it succeeds.
        /// </summary>
        /// <typeparam name="T">Return type of the <paramref name="actionAsync"/> function when it successfully returns.</typeparam>
        /// <param name="actionAsync">The operation to perform.</param>
        /// <param name="onBackoff">Called whenever a retry will occur.</param>
        /// <param name="cancel">Cancels the retry.</param>
        /// <returns>A <see cref="Task{TResult}"/> that may be observed for completion,
        /// see <see cref="Task.IsCompleted"/>, and upon successful completion
        /// returns the result of the function <paramref name="actionAsync"/>.</returns>
        public async Task<T> RetryAsync<T>(Func<Task<T>> actionAsync,
            Action<Exception, TimeSpan, int> onBackoff, CancellationToken cancel)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    return await actionAsync().ConfigureAwait(false);
                }
                catch (Exception e) when (!(e is OperationCanceledException) &&
                                          _strategy.TryGetRetryDelay(attempt, e, out TimeSpan delay))
                {
                    attempt++;
                    onBackoff?.Invoke(e, delay, attempt);
                    await _time.DelayAsync(delay, cancel).ConfigureAwait(false);
                }
            }
        }
    }
}
