namespace Melmeto.CloudSignatureUpdateAgent.Time
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    internal sealed class TimeProvider : ITimeProvider
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

        /// <summary>
        /// Blocks the calling thread. DelayAsync instead ends early, as canceled, when the token
        /// fires.
        /// </summary>
        public void Delay(TimeSpan delay)
        {
            Thread.Sleep(delay);
        }

        public Task DelayAsync(TimeSpan delay, CancellationToken cancel)
        {
            return Task.Delay(delay, cancel);
        }
    }
}
