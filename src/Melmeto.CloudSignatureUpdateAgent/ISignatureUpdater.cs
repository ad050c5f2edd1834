/*
 * Runs one signature update and returns a TimeSpan.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal interface ISignatureUpdater
    {
        Task<TimeSpan> UpdateSignaturesAsync(CancellationToken cancel);
    }
}
