/*
 * Collects the outcome of each mail address in an update run, including downloaded counts, errors
 * and a status, and renders it as the Report string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal interface IStats
    {
        string Report { get; }

        void Add(MailAddress address);

        void AddRange(IEnumerable<MailAddress> addresses);

        void SetDownloadedCount(MailAddress address, int count);

        void SetError(MailAddress address, Exception ex);

        void SetStatus(MailAddress address, AddressStatus status);
    }

    /// <summary>
    /// Status of an address, set through SetStatus; Unknown is the default value, 0.
    /// </summary>
    internal enum AddressStatus
    {
        Unknown,
        FoundInOutlookProfiles,
        Error,
        DownloadedFromServer,
        Skipped,
        Postponed,
        UnknownAddress,
        SavedToDisk,

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
        Forbidden
    }
}
