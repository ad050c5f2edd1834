/*
 * Finds the signature service location for a mail domain by querying a geolocation endpoint, and
 * keeps each answer in a MemoryCache for two hours. Requests for region DE, in any letter case, go
 * to the Germany endpoint, and all other regions use the default one.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Runtime.Caching;
    using System.Threading;
    using System.Threading.Tasks;

    internal sealed class SignatureServiceLocator : ISignatureServiceLocator
    {
        private readonly MemoryCache _cache;
        private readonly HttpClient _client;
        private readonly Uri _geoLocateBaseUri;
        private readonly Uri _geoLocateBaseUriGermany;

        public SignatureServiceLocator(
            HttpClient client,
            string geoLocateUri,
            string geoLocateUriGermany,
            MemoryCache cache)
        {
            _client = client;
            _geoLocateBaseUri = geoLocateUri.CreateBaseUri();
            _geoLocateBaseUriGermany = geoLocateUriGermany.CreateBaseUri();
            _cache = cache;
        }

        private async Task<Location> GetLocationAsync(string domain, string region, CancellationToken cancel)
        {
            try
            {
                Uri uri = string.Equals(
                              region,
                              "DE",
                              StringComparison.OrdinalIgnoreCase)
                              ? _geoLocateBaseUriGermany
                              : _geoLocateBaseUri;
                
                Location location = await _client.GetJsonAsync<Location>(
                                        new Uri(uri, domain),
                                        cancel).ConfigureAwait(false);

                return location;
            }
            catch (HttpStatusCodeException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 means the domain has no known location and turns into a null result. Other
                // HTTP errors propagate, and nothing is cached for them.
                return null;
            }
        }

        public async Task<Location> GetSignatureServiceLocationAsync(string domain, string region, CancellationToken cancel)
        {
            // Lowercasing makes the cache key case-insensitive, so Example.COM and example.com
            // share one entry and one lookup.
            domain = domain.ToLowerInvariant();

            object cachedLocationInfo = _cache.Get(domain);

            // A cached placeholder object means the domain has no location.
            if (cachedLocationInfo != null) return cachedLocationInfo as Location;

            Location location = await GetLocationAsync(domain, region, cancel).ConfigureAwait(false);
            // MemoryCache cannot hold null, so a not-found result is stored as a bare object,
            // which the "as Location" cast above turns back into null. Misses are therefore
            // remembered for the full two hours as well.
            _cache.Add(
                domain,
                location ?? new object(),
                new CacheItemPolicy {AbsoluteExpiration = DateTimeOffset.Now.AddHours(2)});

            return location;
        }

    }
}
