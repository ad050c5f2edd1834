/*
 * Tests how downloading the signatures of one address ends in each status. The tests drive a fake
 * agent whose HTTP, sign-in, UI, clock and log are scripted per test. Each test registers handlers
 * for the URLs it needs and calls DownloadAsync for the single address. It then checks the
 * returned status and what the fakes recorded: requests sent, tokens removed, sign-in windows,
 * delays and log messages.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class SignatureDownloaderTests
    {
        /// <summary>
        /// The address every test downloads for; its domain is the tenant the agent is set up with.
        /// </summary>
        private const string Jane = "jane@contoso.com";
        /// <summary>
        /// xUnit creates a new class instance for each test, so handlers, requests and log entries
        /// never carry over between tests.
        /// </summary>
        private readonly Agent _agent = new Agent().WithTenant("contoso.com");

        /// <summary>
        /// Builds a response with the given status and a JSON body, which is an empty object unless
        /// one is passed.
        /// </summary>
        private static HttpResponseMessage Status(HttpStatusCode status, string json = "{}") =>
            new HttpResponseMessage(status) { Content = new StringContent(json) };

        /// <summary>
        /// A successful signatures answer: one signature and a 3600-second frequency. The string
        /// parameter only makes it fit the handler shape.
        /// </summary>
        private static HttpResponseMessage Signatures(string body) =>
            Agent.Signatures(3600, SignatureWriterTests.CreateSignature(Guid.NewGuid(), "Contoso"));

        [Theory]
        [InlineData(HttpStatusCode.NotFound, "Not Found", "")]
        [InlineData(HttpStatusCode.BadRequest, "{\"error\":\"invalid_tenant\"}", "invalid_tenant")]
        public async Task AnAddressWithoutTenantIsSkipped(HttpStatusCode status, string openId, string error)
        {
            // The OpenID configuration lookup fails. The logged message ends with the error code
            // when the body is JSON and with nothing for the plain-text body.
            _agent.Http.On(Agent.OpenIdUrl("contoso.com"), _ => Status(status, openId));

            Assert.Equal(AddressStatus.Skipped, (await _agent.DownloadAsync(Jane)).Status);

            // Only the failed OpenID request is sent; the download stops there.
            Assert.Single(_agent.Http.Requests);
            Assert.Equal("Unable to load the OpenID configuration of contoso.com. " + error, _agent.Log.Message(EventId.UnableToLoadOpenIdConfiguration));
        }

        [Fact]
        public async Task AnAddressWithoutSignatureServiceIsSkipped()
        {
            // The service-location lookup for the domain answers 404.
            _agent.Http.On(Agent.GeoLocate + "contoso.com", _ => Status(HttpStatusCode.NotFound));

            Assert.Equal(AddressStatus.Skipped, (await _agent.DownloadAsync(Jane)).Status);

            // No signatures request is made once the service can't be located.
            Assert.Empty(_agent.Http.To(Agent.SignaturesUrl));
            Assert.NotNull(_agent.Log.Message(EventId.UnableToLocateSignatureService));
        }

        [Fact]
        public async Task AnAddressTheServiceDoesNotKnowIsUnknown()
        {
            // Silent sign-in always succeeds, so the flow reaches the signatures service.
            _agent.Auth.Silent = sender => new Token("token");
            _agent.Http.On(Agent.SignaturesUrl, _ => Status(HttpStatusCode.NotFound));

            // A 404 from the signatures service maps to UnknownAddress, not Skipped or Error.
            Assert.Equal(AddressStatus.UnknownAddress, (await _agent.DownloadAsync(Jane)).Status);

            Assert.Single(_agent.Http.To(Agent.SignaturesUrl));
            Assert.Contains(Jane, _agent.Log.Message(EventId.SignaturesNotFound));
        }

        [Fact]
        public async Task AForbiddenTokenIsRemovedAndTheUserSignsInAgain()
        {
            // Silent sign-in returns the stale token until any token has been removed, then null,
            // which forces the prompt path.
            _agent.Auth.Silent = sender => _agent.Auth.Removed.Any() ? null : new Token("stale");
            _agent.Auth.Prompt = sender => new Token("fresh");
            _agent.Ui.SignIn = address => true;
            // The first signatures call gets 403 and the next one gets signatures, so a retry is
            // needed to succeed.
            _agent.Http.On(Agent.SignaturesUrl, _ => Status(HttpStatusCode.Forbidden), Signatures);

            Assert.Equal(AddressStatus.DownloadedFromServer, (await _agent.DownloadAsync(Jane)).Status);

            Assert.Contains("stale", _agent.Auth.Removed);
            Assert.Equal(new[] { Jane }, _agent.Ui.SignInWindows);
            // Both requests went out in order: the first with the stale token, the second with the
            // token from the prompt.
            Assert.Equal(new[] { "Bearer stale", "Bearer fresh" }, _agent.Http.To(Agent.SignaturesUrl).Select(r => r.Headers.Authorization.ToString()));
            // A single successful sign-in window is counted.
            Assert.Equal(1, _agent.Ui.SignedInWindows);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task AnUnavailableServiceIsAskedAgainAfterItsRetryAfter(bool asDate)
        {
            _agent.Auth.Silent = sender => new Token("token");
            _agent.Http.On(Agent.SignaturesUrl, _ =>
            {
                HttpResponseMessage unavailable = Status(HttpStatusCode.ServiceUnavailable);
                // Retry-After is given either as a delta or as an absolute date two minutes after
                // the fake clock's now. Both forms must become the same two-minute wait.
                unavailable.Headers.RetryAfter = asDate
                    ? new RetryConditionHeaderValue(_agent.Time.UtcNow.AddMinutes(2))
                    : new RetryConditionHeaderValue(TimeSpan.FromMinutes(2));
                return unavailable;
            }, Signatures);

            Assert.Equal(AddressStatus.DownloadedFromServer, (await _agent.DownloadAsync(Jane)).Status);

            // The fake clock records the delay instead of sleeping. For the date form, the wait is
            // computed as the date (now + 2 minutes) minus now, which is exactly 2 minutes.
            Assert.Equal(new[] { TimeSpan.FromMinutes(2) }, _agent.Time.Delays);
        }

        [Fact]
        public async Task ANetworkFailureWhileSigningInAsksToCheckTheNetwork()
        {
            _agent.Ui.SignIn = address => true;
            // The interactive sign-in fails with a network exception before any token exists.
            _agent.Auth.Prompt = sender => throw new HttpRequestException("No such host is known.");

            Assert.Equal(AddressStatus.Error, (await _agent.DownloadAsync(Jane)).Status);

            // The user sees exactly one message: the network hint followed by the exception text.
            Assert.Equal("Unable to sign in. Check your network connection. No such host is known.", Assert.Single(_agent.Ui.Messages));
        }
    }
}
