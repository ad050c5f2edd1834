/*
 * Fetches signatures for a set of profile addresses, records progress in the stats, and returns
 * the resulting addresses.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal interface ISignatureDownloader
    {
        Task<IReadOnlyCollection<ProfileAddress>> GetSignaturesAsync(
            IEnumerable<ProfileAddress> addresses,
            IStats stats,
            CancellationToken cancel);
    }
}
