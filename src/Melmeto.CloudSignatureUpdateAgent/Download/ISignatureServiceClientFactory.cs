/*
 * Creates a service client for a given service URI.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal interface ISignatureServiceClientFactory
    {
        ISignatureServiceClient CreateSignatureServiceClient(string signatureServiceUri);
    }
}
