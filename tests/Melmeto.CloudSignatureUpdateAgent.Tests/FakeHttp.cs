/*
 * A message handler whose Client the code under test sends through. Tests register scripted
 * answers per absolute URL with On and read the recorded requests afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    /// <summary>
    /// Answers requests by their address, in turn (the last answer repeats), and keeps them with their bodies.
    /// An address without answers fails as an unreachable network does.
    /// </summary>
    internal sealed class FakeHttp : HttpMessageHandler
    {
        private readonly Dictionary<string, Func<string, HttpResponseMessage>[]> _routes =
            new Dictionary<string, Func<string, HttpResponseMessage>[]>(StringComparer.OrdinalIgnoreCase);
        private readonly List<(HttpRequestMessage Request, string Body)> _requests = new List<(HttpRequestMessage, string)>();

        public FakeHttp()
        {
            // disposeHandler is false, so disposing Client leaves the handler and its recorded
            // requests usable.
            Client = new HttpClient(this, false);
        }

        public HttpClient Client { get; }

        public IReadOnlyList<(HttpRequestMessage Request, string Body)> Requests
        {
            // Returns a snapshot taken under the lock, since requests can be recorded from other
            // threads while a test reads.
            get { lock (_requests) return _requests.ToArray(); }
        }

        public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
            new HttpResponseMessage(status) { Content = new StringContent(JsonConvert.SerializeObject(value)) };

        public FakeHttp On(string url, params Func<string, HttpResponseMessage>[] answers)
        {
            // Registering a URL again replaces its answers. At least one answer is needed: with
            // none, the index below is -1 and the call throws IndexOutOfRangeException.
            _routes[url] = answers;
            return this;
        }

        public IEnumerable<HttpRequestMessage> To(string url) =>
            Requests.Where(r => r.Request.RequestUri.AbsoluteUri == url).Select(r => r.Request);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // Read first, so the body stays available as a string to the answer and to assertions.
            string body = request.Content == null ? null : await request.Content.ReadAsStringAsync();
            int earlier;
            lock (_requests)
            {
                earlier = _requests.Count(r => r.Request.RequestUri == request.RequestUri);
                _requests.Add((request, body));
            }

            // The request is already recorded, so even unrouted calls show in Requests.
            if (!_routes.TryGetValue(request.RequestUri.AbsoluteUri, out var answers))
            {
                throw new HttpRequestException("No route to " + request.RequestUri);
            }

            // Picks an answer by how many earlier requests hit the same URL, capped at the last
            // answer. With two answers, successive requests get answers 0, 1, 1, 1 and so on.
            return answers[Math.Min(earlier, answers.Length - 1)](body);
        }
    }
}
