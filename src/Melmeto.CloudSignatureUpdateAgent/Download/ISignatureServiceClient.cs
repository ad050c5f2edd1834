/*
 * Sends one signature request to the service, authorized with the given access token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal interface ISignatureServiceClient
    {
        Task<SignatureResponse> GetSignaturesAsync(
            SignatureRequest request, 
            string accessToken, 
            CancellationToken cancel);
    }
}
