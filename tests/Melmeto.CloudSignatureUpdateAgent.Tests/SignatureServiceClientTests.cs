/*
 * Tests the request the signature service client sends. It is a POST to the service's get route
 * whose JSON body names the client type and the sender. It carries a GUID activity-id header that
 * also appears in the log. A bearer token is attached only when the service URL is https; over
 * plain http the header is left off and a warning event is logged instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class SignatureServiceClientTests
    {
        [Theory]
        [InlineData("https://signatures.test/eu", "Bearer token")]
        [InlineData("http://signatures.test/eu", null)]
        public async Task PostsTheRequestWithAnActivityIdAndTheTokenOnlyOverHttps(string service, string authorization)
        {
            // The fake answers with an empty signature list, so only the outgoing request is
            // checked.
            var http = new FakeHttp().On(service + "/api/v1/signatures/get", _ => FakeHttp.Json(new SignatureResponse(null, new RenderedSignature[0])));
            var log = new FakeLog();
            // Machine info with one hardware address and no extra properties.
            var request = new SignatureRequest("jane@contoso.com", new MachineInfo(new[] { "00:15:5D:01:02:03" }), new Dictionary<string, string>());

            await new SignatureServiceClient(http.Client, service, log).GetSignaturesAsync(request, "token", CancellationToken.None);

            var sent = Assert.Single(http.Requests);
            Assert.Equal(HttpMethod.Post, sent.Request.Method);
            Assert.Contains("\"ClientTypes\":[\"WindowsOutlook\"]", sent.Body);
            Assert.Contains("\"Sender\":\"jane@contoso.com\"", sent.Body);
            // For http, null is expected: no Authorization header is present at all.
            Assert.Equal(authorization, sent.Request.Headers.Authorization?.ToString());
            Assert.Equal(authorization == null, log.Message(EventId.NotAuthenticatingOverPlainText) != null);
            // The header must hold exactly one value that parses as a GUID. The same value must
            // appear in the download log message, tying the request to its log line.
            string activityId = sent.Request.Headers.GetValues("ExActivityId").Single();
            Assert.True(Guid.TryParse(activityId, out _));
            Assert.Contains(activityId, log.Message(EventId.DownloadingSignatures));
        }
    }
}
