/*
 * Writes rendered signatures to disk for an address, clears existing ones, and looks up a
 * signature id by name; backup and restore come from IBackup.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal interface ISignatureWriter : IBackup
    {
        Task ClearSignaturesAsync(
            bool removeExistingSignatures,
            CancellationToken cancel);

        Task<Guid?> GetSignatureIdAsync(string name, CancellationToken cancel);

        Task WriteSignaturesAsync(
            MailAddress address,
            IReadOnlyCollection<RenderedSignature> signatures,
            CancellationToken cancel);
    }
}
