namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;

    internal static class HttpExtensions
    {
        private const HttpStatusCode TooManyRequests = (HttpStatusCode)429;

        /// <summary>
        /// Makes an address that relative addresses extend, rather than replace its last segment.
        /// </summary>
        public static Uri CreateBaseUri(this string uri)
        {
            return new Uri(uri.EndsWith("/", StringComparison.Ordinal) ? uri : uri + "/", UriKind.Absolute);
        }

        public static HttpContent CreateJsonContent(this object value)
        {
            // Uses Json.NET default settings and sends the body as UTF-8 with an application/json
            // content type.
            return new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
        }

        public static async Task<T> GetJsonAsync<T>(this HttpClient client, Uri uri, CancellationToken cancel)
        {
            // The request is disposed only after the response body has been read.
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                return await client.SendJsonAsync<T>(request, cancel).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends the request and reads the JSON answer; an unsuccessful answer throws <see cref="HttpStatusCodeException"/>.
        /// </summary>
        public static async Task<T> SendJsonAsync<T>(this HttpClient client, HttpRequestMessage request, CancellationToken cancel)
        {
            using (HttpResponseMessage response = await client.SendAsync(request, cancel).ConfigureAwait(false))
            {
                string message = $"{request.Method} {request.RequestUri}: {(int)response.StatusCode} {response.ReasonPhrase}";
                // Checked before success so that 503 and 429 keep their Retry-After for the
                // download retry strategy. The exception is still an HttpStatusCodeException for
                // callers that catch that type.
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable || response.StatusCode == TooManyRequests)
                {
                    throw new HttpServiceUnavailableException(response.StatusCode, message, response.Headers.RetryAfter);
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpStatusCodeException(response.StatusCode, message);
                }

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}
