/*
 * Runs one signature update pass. Outlook profiles are read from the registry, their addresses are
 * reduced to one per SMTP address, and signatures and settings are downloaded for those addresses.
 * The write phase runs only when at least one address downloaded and none failed. In that phase,
 * missing default signature ids are filled from Outlook's current settings, signatures are renamed
 * and written to disk, and Outlook settings are applied to the profiles. A shared Stats object
 * collects per-address status and errors for the event log report. The returned TimeSpan tells the
 * caller when to run the next pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.UI;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal sealed class SignatureUpdater : ISignatureUpdater
    {
        /// <summary>
        /// Fallback delay, returned when no downloaded address reports a positive update frequency,
        /// when the write phase is skipped, or when an error occurs before the delay is computed.
        /// </summary>
        private static readonly TimeSpan DefaultExpiry = TimeSpan.FromHours(1);

        private readonly ISignatureDownloader _downloader;

        private readonly IEventLog _log;

        private readonly IOutlookRegistryEditor _registryEditor;

        private readonly IOutlookSettingsEditor _settingsEditor;

        private readonly ISignatureWriter _signatureWriter;

        private readonly IUserInterface _ui;

        public SignatureUpdater(IEventLog log, IOutlookRegistryEditor registryEditor, ISignatureDownloader downloader,
            ISignatureWriter signatureWriter, IOutlookSettingsEditor settingsEditor, IUserInterface ui)
        {
            _log = log;
            _registryEditor = registryEditor;
            _downloader = downloader;
            _signatureWriter = signatureWriter;
            _settingsEditor = settingsEditor;
            _ui = ui;
        }

        /// <summary>
        /// Null settings and zero or negative frequencies are ignored, and the shortest remaining
        /// frequency wins. For example, 3600 and 900 seconds give 15 minutes. If none are positive,
        /// the result is one hour.
        /// </summary>
        private static TimeSpan GetExpiry(IEnumerable<SignatureOutlookSettings> settings)
        {
            var frequencies = settings.Where(s => s?.UpdateFrequency > 0).Select(s => TimeSpan.FromSeconds(s.UpdateFrequency)).ToArray();

            return frequencies.Length == 0 ? DefaultExpiry : frequencies.Min();
        }

        /// <summary>
        /// Keeps the first ProfileAddress seen for each SMTP address, judged by MailAddress
        /// equality. A later duplicate from another profile is dropped, so its own Settings and
        /// Signatures are not passed on.
        /// </summary>
        private static IReadOnlyCollection<ProfileAddress> GetUniqueProfileAddresses(IEnumerable<ProfileAddress> addresses)
        {
            var unique = new Dictionary<System.Net.Mail.MailAddress, ProfileAddress>();
            foreach (var address in addresses)
            {
                var smtp = address.Address;
                if (!unique.ContainsKey(smtp))
                {
                    unique.Add(smtp, address);
                }
            }
            return unique.Values;
        }

        /// <summary>
        /// Visits every address of every profile, not only the unique ones. Each address's Settings
        /// is replaced with a new object in which any default id the server left empty is taken
        /// from Outlook's current default signature name.
        /// </summary>
        private async Task GetOutlookSettingsAsync(IEnumerable<OutlookProfile> profiles, CancellationToken cancel)
        {
            foreach (var profile in profiles)
            {
                foreach (var address in profile.Addresses)
                {
                    Trace.TraceInformation("Matching existing default signatures for {0}", address.Address);

                    // if default-new id not set in server settings, get it from existing outlook settings
                    var defaultNewId = address.Settings?.DefaultNew;
                    if (!defaultNewId.HasValue)
                    {
                        Trace.TraceInformation("No new default new signature was set for {0}", address.Address);
                        // The id stays null if Outlook has no default name for this address or the
                        // writer finds no signature matching that name.
                        var defaultNewName = _settingsEditor.GetDefaultNewName(profile, address.Address);
                        if (defaultNewName != null)
                        {
                            defaultNewId = await _signatureWriter
                                .GetSignatureIdAsync(defaultNewName, cancel)
                                .ConfigureAwait(false);

                            if (defaultNewId.HasValue)
                            {
                                Trace.TraceInformation("Current default new signature for {0} is '{1}', which matches to {2}", address.Address, defaultNewName, defaultNewId);
                            }
                        }
                    }

                    // if default-reply id not set in server settings, get it from existing outlook settings
                    var defaultReplyId = address.Settings?.DefaultReply;
                    if (!defaultReplyId.HasValue)
                    {
                        Trace.TraceInformation("No new default reply signature was set for {0}", address.Address);
                        var defaultReplyName = _settingsEditor.GetDefaultReplyName(profile, address.Address);
                        if (defaultReplyName != null)
                        {
                            defaultReplyId = await _signatureWriter
                                .GetSignatureIdAsync(defaultReplyName, cancel)
                                .ConfigureAwait(false);

                            if (defaultReplyId.HasValue)
                            {
                                Trace.TraceInformation("Current default reply signature for {0} is '{1}', which matches to {2}", address.Address, defaultReplyName, defaultReplyId);
                            }
                        }
                    }

                    // Server-supplied ids take precedence over the resolved ones. When the server
                    // sent no settings, the other fields fall back to false or 0.
                    var settings = new SignatureOutlookSettings(
                        defaultNewId,
                        defaultReplyId,
                        address.Settings?.DisableSignatureSelection ?? false,
                        address.Settings?.UpdateFrequency ?? 0,
                        address.Settings?.RemoveExistingSignatures ?? false,
                        address.Settings?.AllowRoamingSignatures ?? false
                    );

                    address.Settings = settings;
                }
            }
        }

        /// <summary>
        /// The registry value means "disable", so enabling writes 0 and disabling writes 1.
        /// </summary>
        private void SetRoamingSignaturesEnabled(bool enabled)
        {
            // The backup is taken only once, so later passes never overwrite the value that was
            // there originally. -1 records that the value was absent.
            if (!_registryEditor.DisableRoamingSignaturesBackup.HasValue)
            {
                _registryEditor.DisableRoamingSignaturesBackup = _registryEditor.DisableRoamingSignatures ?? -1;
            }

            _registryEditor.DisableRoamingSignatures = enabled ? 0 : 1;
        }

        private void UpdateSettingsForAllProfiles(IEnumerable<OutlookProfile> profiles)
        {
            // Only profiles with at least one address that can have default signatures get
            // settings applied.
            OutlookProfile[] cloudSettingsProfiles = profiles
                .Where(p => p.Addresses.Any(a => a.CanHaveDefaultSignatures))
                .ToArray();
            var uniqueAddresses = new HashSet<System.Net.Mail.MailAddress>(
                cloudSettingsProfiles
                    .SelectMany(p => p.Addresses)
                    .Where(a => a.CanHaveDefaultSignatures)
                    .Select(a => a.Address));
            // This counts distinct eligible addresses across those profiles, not profiles. Two
            // profiles sharing one address therefore give false.
            bool multiProfile = uniqueAddresses.Count > 1;
            bool requireRestart = false;
            foreach (var profile in cloudSettingsProfiles)
            {
                // |= keeps the flag true once any profile reports that a restart is needed, so the
                // prompt is shown at most once.
                requireRestart |= _settingsEditor.SetOutlookSettings(profile, multiProfile);
            }

            if (requireRestart)
            {
                _ui.ShowOutlookRestartPrompt();
            }
        }

        private async Task WriteSignaturesForAllProfilesAsync(
            IReadOnlyCollection<ProfileAddress> addresses,
            IStats stats,
            CancellationToken cancel)
        {
            // Clearing happens once, before any address is written. A single address requesting
            // removal of existing signatures therefore affects all addresses.
            bool removeExisting = addresses.Any(s => s.Settings?.RemoveExistingSignatures ?? false);
            await _signatureWriter.ClearSignaturesAsync(removeExisting, cancel).ConfigureAwait(false);

            foreach (var address in addresses)
            {
                var smtp = address.Address;
                // A failure is recorded per address and does not stop the loop. Only addresses
                // that were written get the SavedToDisk status.
                try
                {
                    Trace.TraceInformation("Writing signatures for {0}", smtp);
                    await _signatureWriter.WriteSignaturesAsync(smtp, address.Signatures, cancel).ConfigureAwait(false);
                    Trace.TraceInformation("Writing signatures for {0} succeded.", smtp);

                    stats.SetStatus(smtp, AddressStatus.SavedToDisk);
                }
                catch (Exception e)
                {
                    Trace.TraceInformation("Writing signatures for {0} failed. {1}", smtp, e);

                    stats.SetError(smtp, e);
                }
            }
        }

        /// <summary>
        ///     Query all Outlook accounts, and get signatures from the cloud
        /// </summary>
        /// <param name="cancel">Cancel asynchronous operation</param>
        /// <returns>Timespan during which signatures will be untouchable, but after which an update should be done next</returns>
        public async Task<TimeSpan> UpdateSignaturesAsync(CancellationToken cancel)
        {
            _log.WriteEntry(EventId.UpdateStarting, LogLevel.Information, Properties.Resources.UpdateStarting);

            // Stays null unless the write phase computes it, in which case the default is
            // returned.
            TimeSpan? expiry = null;
            Stats stats = new Stats();
            try
            {
                // Reloads settings so that changes made since the previous pass take effect.
                Properties.Settings.Default.Reload();

                bool includeAdditionalMailboxes = Properties.Settings.Default.IncludeAdditionalMailboxes;

                var profiles = _registryEditor.GetOutlookProfiles(includeAdditionalMailboxes).ToArray();

                var addresses = profiles.SelectMany(p => p.Addresses);
                // Sending the unique set means each SMTP address is downloaded once, even if
                // several profiles contain it.
                var uniqueAddresses = GetUniqueProfileAddresses(addresses);
                HashSet<System.Net.Mail.MailAddress> uniqueSmtpAddresses = new HashSet<System.Net.Mail.MailAddress>(uniqueAddresses.Select(a => a.Address));

                Trace.TraceInformation("Found unique SMTP addresses: {0}", string.Join(", ", uniqueSmtpAddresses));
                stats.AddRange(uniqueSmtpAddresses);

                var downloadResults = await _downloader.GetSignaturesAsync(uniqueAddresses, stats, cancel).ConfigureAwait(false);

                var successfulAddresses = downloadResults.Where(a => a.Status == AddressStatus.DownloadedFromServer).ToArray();
                // Skipped and Postponed do not count as failures. For example, two downloaded and
                // one postponed lets the write phase run, but one address in any other state
                // blocks all writing.
                var failedAddresses = downloadResults.Where(a => a.Status != AddressStatus.DownloadedFromServer && a.Status != AddressStatus.Skipped &&
                                                                 a.Status != AddressStatus.Postponed).ToArray();
                if (successfulAddresses.Any() && failedAddresses.Any() == false)
                {
                    // Computed before the later steps, so if one of them throws, the catch still
                    // returns this value rather than the default.
                    expiry = GetExpiry(successfulAddresses.Select(a => a.Settings));

                    // Default ids are resolved from existing signatures before the writer clears
                    // or overwrites them.
                    await GetOutlookSettingsAsync(profiles, cancel).ConfigureAwait(false);

                    // Runs before duplicate renaming, so that step sees the escaped names.
                    SignatureRenamer.EscapeSignatureNames(successfulAddresses);

                    // Campaigns only: Change names of signatures with same template ID but different configuration
                    SignatureRenamer.RenameDuplicateSignatures(successfulAddresses);

                    // If some address has enabled roaming signatures
                    // set in registry for all profiles roaming-signatures-enabled
                    SetRoamingSignaturesEnabled(successfulAddresses.Any(a => a.Settings?.AllowRoamingSignatures ?? false));

                    // Backup signatures, before overwriting them out
                    if (!_signatureWriter.IsBackedUp)
                    {
                        // Only the first backup is kept, so signatures already written by a
                        // previous pass do not replace it.
                        _signatureWriter.Backup();
                    }

                    await WriteSignaturesForAllProfilesAsync(successfulAddresses, stats, cancel).ConfigureAwait(false);
                    // Compare settings from the server and already downloaded signature id to set-up default signatures they are not set.
                    UpdateSettingsForAllProfiles(profiles);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation is logged with the partial report and rethrown, so the caller
                // sees the cancellation instead of a delay.
                _log.WriteEntry(EventId.UpdateStopped, LogLevel.Warning, string.Format(Properties.Resources.UpdateCancelled, stats.Report));
                throw;
            }
            catch (Exception e)
            {
                // Any other error is logged with the report and swallowed. The pass then returns
                // normally with whatever expiry was computed before the error, or the default.
                _log.WriteEntry(EventId.UpdateStopped, LogLevel.Warning, e, string.Format(Properties.Resources.UpdateFailed, stats.Report));
                return expiry ?? DefaultExpiry;
            }

            // Reached both when the write phase ran and when it was skipped because of a failed
            // address or an empty download.
            _log.WriteEntry(EventId.UpdateStopped, LogLevel.Information, string.Format(Properties.Resources.UpdateCompleted, stats.Report));
            return expiry ?? DefaultExpiry;
        }
    }
}
