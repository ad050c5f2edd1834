/*
 * Clock and delays behind an interface, so time-based code can run against a fake clock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Time
{
    internal interface ITimeProvider
    {
        DateTimeOffset UtcNow { get; }
        void Delay(TimeSpan delay);
        Task DelayAsync(TimeSpan delay, CancellationToken cancel);
    }
}
