using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Time;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    /// <summary>A clock that stands still and keeps the delays asked of it instead of waiting.</summary>
    internal sealed class FakeTime : ITimeProvider
    {
        public DateTimeOffset UtcNow { get; } = new DateTimeOffset(2024, 5, 1, 8, 0, 0, TimeSpan.Zero);
        public List<TimeSpan> Delays { get; } = new List<TimeSpan>();

        public void Delay(TimeSpan delay) => Delays.Add(delay);

        public Task DelayAsync(TimeSpan delay, CancellationToken cancel)
        {
            Delays.Add(delay);
            return Task.CompletedTask;
        }
    }
}
