/*
 * Tests the lookup that maps a mail domain and a region to a signature-service endpoint, using a
 * fake HTTP client and an in-memory cache. Region DE goes to the separate German lookup URL.
 * Domains are lower-cased. Both found endpoints and not-found answers are cached, so a repeated
 * lookup sends no request.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class SignatureServiceLocatorTests
    {
        private readonly FakeHttp _http = new FakeHttp();
        private readonly SignatureServiceLocator _locator;

        public SignatureServiceLocatorTests()
        {
            // A uniquely named MemoryCache for each test instance keeps cached answers from
            // leaking into other tests.
            _locator = new SignatureServiceLocator(_http.Client, Agent.GeoLocate, Agent.GeoLocateGermany, new MemoryCache(Guid.NewGuid().ToString()));
        }

        [Fact]
        public async Task RegionDEAsksTheGermanServiceOnceAndTheAnswerIsKept()
        {
            _http.On(Agent.GeoLocateGermany + "contoso.de", _ => FakeHttp.Json(new { Endpoint = "https://signatures.test/de" }));

            // The handler is registered for the lower-case URL, so the mixed-case call must
            // lower-case the domain. The second call must then be served from the cache.
            foreach (string domain in new[] { "Contoso.DE", "contoso.de" })
            {
                Assert.Equal("https://signatures.test/de", (await _locator.GetSignatureServiceLocationAsync(domain, "DE", CancellationToken.None)).Endpoint);
            }

            Assert.Single(_http.Requests);
        }

        [Fact]
        public async Task ADomainTheServiceDoesNotKnowHasNoLocationAndIsNotAskedAgain()
        {
            // The lookup service answers 404 for this domain.
            _http.On(Agent.GeoLocate + "fabrikam.com", _ => new HttpResponseMessage(HttpStatusCode.NotFound));

            // Both calls return null while only one request is sent, so the not-found answer is
            // cached too.
            Assert.Null(await _locator.GetSignatureServiceLocationAsync("fabrikam.com", "EU", CancellationToken.None));
            Assert.Null(await _locator.GetSignatureServiceLocationAsync("fabrikam.com", "EU", CancellationToken.None));

            Assert.Single(_http.Requests);
        }
    }
}
