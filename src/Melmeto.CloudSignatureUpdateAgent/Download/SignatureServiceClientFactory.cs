/*
 * Creates a SignatureServiceClient for a given service address, passing on the HttpClient and
 * event log it was built with, so every client it makes shares one HttpClient and one log.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    using System.Net.Http;
    using Melmeto.CloudSignatureUpdateAgent.Logging;

    internal sealed class SignatureServiceClientFactory : ISignatureServiceClientFactory
    {
        private readonly HttpClient _httpClient;
        private readonly IEventLog _log;

        public SignatureServiceClientFactory(HttpClient httpClient, IEventLog log)
        {
            _httpClient = httpClient;
            _log = log;
        }

        public ISignatureServiceClient CreateSignatureServiceClient(string signatureServiceUri)
        {
            return new SignatureServiceClient(_httpClient, signatureServiceUri, _log);
        }
    }
}
