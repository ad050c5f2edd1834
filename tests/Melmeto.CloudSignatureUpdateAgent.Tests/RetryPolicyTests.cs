/*
 * Drives RetryPolicy with the downloader's silent-auth retry strategy and a FakeTime. It checks
 * which failures are retried, how often, and after what delay.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Microsoft.Identity.Client;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class RetryPolicyTests
    {
        private readonly FakeTime _time = new FakeTime();
        private readonly List<int> _attempts = new List<int>();

        private Task<int> RetryAsync(Func<int, Exception> failure)
        {
            int calls = 0;
            // Each call keeps its own counter, and a success returns the number of calls the
            // operation needed.
            return new RetryPolicy(new SignatureDownloader.SilentAuthRetryStrategy(3, TimeSpan.FromSeconds(10)), _time).RetryAsync(
                async () =>
                {
                    // Makes the operation finish asynchronously rather than synchronously.
                    await Task.Yield();
                    Exception e = failure(++calls);
                    return e == null ? calls : throw e;
                },
                (e, delay, attempt) => _attempts.Add(attempt),
                CancellationToken.None);
        }

        [Fact]
        public async Task RetriesWhatTheStrategyAllowsAfterItsDelay()
        {
            // Calls 1 and 2 time out and call 3 succeeds, so the result is 3 after two retries,
            // each preceded by a ten-second delay.
            Assert.Equal(3, await RetryAsync(call => call < 3 ? new MsalClientException("request_timeout") : null));

            Assert.Equal(new[] { 1, 2 }, _attempts);
            Assert.Equal(new[] { TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10) }, _time.Delays);
        }

        [Fact]
        public async Task GivesUpWhenTheStrategyDoes()
        {
            await Assert.ThrowsAsync<MsalClientException>(() => RetryAsync(call => new MsalClientException("request_timeout")));
            // A timeout on every call is retried three times before the exception escapes.
            Assert.Equal(new[] { 1, 2, 3 }, _attempts);

            await Assert.ThrowsAsync<InvalidOperationException>(() => RetryAsync(call => new InvalidOperationException()));
            // The same FakeTime carries over. The InvalidOperationException adds no delay, so the
            // count stays at the three from before.
            Assert.Equal(3, _time.Delays.Count);
        }
    }
}
