/*
 * Finds the signature service location for a mail domain and a region.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal interface ISignatureServiceLocator
    {
        Task<Location> GetSignatureServiceLocationAsync(string domain, string region, CancellationToken cancel);
    }
}
