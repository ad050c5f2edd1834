/*
 * Posts a signature request as JSON to the signature service and returns the parsed
 * SignatureResponse. Each call builds a fresh HttpRequestMessage on the shared HttpClient and adds
 * a bearer token only when the base address uses https. It sets a User-Agent that is built once
 * per process from the assembly version. It also tags the request with a new activity id, and the
 * same id is written to the event log.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    using System;
    using System.Diagnostics;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Reflection;
    using Melmeto.CloudSignatureUpdateAgent.Logging;
    using Melmeto.CloudSignatureUpdateAgent.Properties;

    internal sealed class SignatureServiceClient : ISignatureServiceClient
    {
        private const string ExActivityIdHeader = "ExActivityId";
        private static readonly Assembly CurrentAssembly;
        private static readonly string CsuaVersion;
        private static readonly string UserAgentHeader;
        private readonly Uri _baseUri;
        private readonly HttpClient _httpClient;
        private readonly IEventLog _log;

        public SignatureServiceClient(HttpClient httpClient, string baseUri, IEventLog log)
        {
            _httpClient = httpClient;
            _log = log;
            _baseUri = baseUri.CreateBaseUri();
        }

        static SignatureServiceClient()
        {
            CurrentAssembly = typeof(SignatureServiceClient).Assembly;
            CsuaVersion = CurrentAssembly
                              .GetCustomAttribute<AssemblyFileVersionAttribute>()
                              ?.Version ??
                          FileVersionInfo.GetVersionInfo(CurrentAssembly.Location).FileVersion ??
                          CurrentAssembly.GetName().Version?.ToString() ?? "0";
            UserAgentHeader = $"CSUA/{CsuaVersion} (Windows)";
        }

        public async System.Threading.Tasks.Task<SignatureResponse> GetSignaturesAsync(
            SignatureRequest content,
            string accessToken,
            System.Threading.CancellationToken cancel)
        {
            // The relative path resolves against the base address, so a base path of /root/ gives
            // /root/api/v1/signatures/get.
            Uri downloadSignaturesUri = new Uri(
                _baseUri,
                "api/v1/signatures/get");

            using (var request = new HttpRequestMessage(HttpMethod.Post, downloadSignaturesUri)
            {
                Content = content.CreateJsonContent()
            })
            {
                if (!string.IsNullOrEmpty(accessToken))
                {
                    // Over plain http the token is left out and only a warning is logged; the
                    // request still goes out without authentication.
                    if (_baseUri.Scheme == "https")
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue(
                            "Bearer",
                            accessToken);
                    }
                    else
                    {
                        _log.WriteEntry(
                            EventId.NotAuthenticatingOverPlainText,
                            LogLevel.Warning,
                            Resources.NotAuthenticatingOverPlainText);
                    }
                }

                request.Headers.Add("User-Agent", UserAgentHeader);

                string newActivityId = Guid.NewGuid().ToString();

                request.Headers.Add(
                    ExActivityIdHeader,
                    newActivityId);

                _log.WriteEntry(
                    EventId.DownloadingSignatures,
                    LogLevel.Information,
                    string.Format(
                        Resources.DownloadingSignatures,
                        content.Sender,
                        newActivityId));

                return await _httpClient.SendJsonAsync<SignatureResponse>(
                    request,
                    cancel).ConfigureAwait(false);
            }
        }
    }
}
