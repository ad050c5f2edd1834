namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    using System;
    using System.Diagnostics;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;

    internal sealed class OpenIdConfigurationLoader : IOpenIdConfigurationLoader
    {
        private readonly Uri _baseUri;
        private readonly HttpClient _client;

        public OpenIdConfigurationLoader(HttpClient client, string baseUri)
        {
            _client = client;
            _baseUri = baseUri.CreateBaseUri();
        }

        /// <summary>
        /// Reads {base}/{domain}/.well-known/openid-configuration. An answer with an error field (Azure AD sends
        /// it with status 400) is returned as it is; a domain whose configuration can't be read gives null.
        /// </summary>
        public async Task<OpenIdConfiguration> LoadOpenIdConfigurationAsync(string domain, CancellationToken cancel)
        {
            // domain is appended as given. The base URI always ends in "/", so its last segment is
            // kept.
            Uri uri = new Uri(_baseUri, domain + "/.well-known/openid-configuration");
            try
            {
                using (HttpResponseMessage response = await _client.GetAsync(uri, cancel).ConfigureAwait(false))
                {
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    OpenIdConfiguration configuration = JsonConvert.DeserializeObject<OpenIdConfiguration>(json);
                    // A failed status whose body has no error field gives null. So does an empty
                    // body, which deserializes to no configuration.
                    return response.IsSuccessStatusCode || configuration?.IsError == true ? configuration : null;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is JsonException)
            {
                // Only HTTP and JSON failures are turned into null. Cancellation and other
                // exceptions reach the caller.
                Trace.TraceWarning("Unable to read the OpenID configuration of {0}. {1}", domain, ex);
                return null;
            }
        }
    }
}
