/*
 * Collects per-address update results and formats them as a text report. Addresses are registered
 * first through Add or AddRange with status FoundInOutlookProfiles. The setters then update that
 * entry, and calls for an address never added are silently ignored. Report writes one line per
 * address in dictionary order.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text;

#endregion

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal sealed class Stats
        : IStats
    {
        #region fields

        /// <summary>
        /// Keyed by MailAddress, so lookups rely on that type's own equality.
        /// </summary>
        private readonly Dictionary<MailAddress, AddressStats> _stats = new Dictionary<MailAddress, AddressStats>();

        #endregion

        #region IStats implementation

        public string Report
        {
            get
            {
                try
                {
                    StringBuilder result = new StringBuilder();
                    foreach (AddressStats stat in _stats.Values)
                    {
                        result.Append($"Address: {stat.Address} Status: {stat.Status}, Downloaded {stat.DownloadedCount} signatures.");
                        if (stat.Error != null)
                        {
                            result.Append($" Error: {stat.Error.Message}");
                        }

                        result.AppendLine();
                    }

                    return result.ToString();
                }
                catch (Exception e)
                {
                    // Any exception while building the report is returned as a message instead of
                    // being thrown.
                    return "Unable to create update report. " + e.Message;
                }
            }
        }

        public void Add(MailAddress address)
        {
            // Dictionary.Add throws on an address already present, so AddRange stops at the first
            // duplicate and keeps the addresses added before it.
            _stats.Add(address, new AddressStats(address, AddressStatus.FoundInOutlookProfiles));
        }

        public void AddRange(IEnumerable<MailAddress> addresses)
        {
            foreach (MailAddress address in addresses)
            {
                this.Add(address);
            }
        }

        public void SetDownloadedCount(MailAddress address, int count)
        {
            if (_stats.TryGetValue(address, out AddressStats stats))
                stats.DownloadedCount = count;
        }

        public void SetError(MailAddress address, Exception ex)
        {
            if (_stats.TryGetValue(address, out AddressStats stats))
            {
                // Status becomes Error alongside the exception; a later SetStatus changes Status
                // but keeps Error, which Report still prints.
                stats.Status = AddressStatus.Error;
                stats.Error = ex;
            }
        }

        public void SetStatus(MailAddress address, AddressStatus status)
        {
            if (_stats.TryGetValue(address, out AddressStats stats))
                stats.Status = status;
        }

        #endregion

        #region helpers

        private sealed class AddressStats
        {
            public AddressStats(MailAddress address, AddressStatus status)
            {
                this.Address = address;
                this.Status = status;
            }

            public MailAddress Address { get; }

            public int DownloadedCount { get; set; }

            public Exception Error { get; set; }

            public AddressStatus Status { get; set; }
        }

        #endregion
    }
}
