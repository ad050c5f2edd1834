using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Office;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;

namespace Melmeto.CloudSignatureUpdateAgent
{
    /// <summary>
    /// Manipulates Outlook settings for a given profile in the Windows registry.
    /// </summary>
    internal sealed class OutlookSettingsEditor : IOutlookSettingsEditor
    {
        /// <summary>
        /// This is the class tag written in each structured trace entry.
        /// </summary>
        const string Cls = nameof(OutlookSettingsEditor);
        /// <summary>
        /// A signature with this name is treated like no signature when the dialog is hidden.
        /// </summary>
        private const string NoSignatureName = "(none)";

        private readonly IOutlookProcess _outlook;
        private readonly IOutlookRegistryEditor _registryEditor;
        private readonly IWordApplicationFactory _wordApplicationFactory;

        /// <summary>Creates a new instance of <see cref="OutlookSettingsEditor"/>.</summary>
        /// <param name="registryEditor">An object to manipulate the Windows registry.</param>
        /// <param name="wordApplicationFactory">Creates a Word application object via COM interop.</param>
        /// <param name="outlook">Indicates whether Outlook is currently running.</param>
        public OutlookSettingsEditor(IOutlookRegistryEditor registryEditor,
            IWordApplicationFactory wordApplicationFactory, IOutlookProcess outlook)
        {
            _registryEditor = registryEditor;
            _wordApplicationFactory = wordApplicationFactory;
            _outlook = outlook;
        }

        /// <summary>
        /// Gets the name of the <paramref name="signatures"/> item whose <see cref="RenderedSignature.Id"/>
        /// matches the value of the <paramref name="id"/> property.
        /// </summary>
        /// <param name="signatures">The signatures to be searched, can be <see langword="null"/>.</param>
        /// <param name="id">The <see cref="RenderedSignature.Id"/> to match, can be <see langword="null"/>.</param>
        /// <returns>The <see cref="RenderedSignature.Name"/> of the item at most once in the <paramref name="signatures"/> sequence.</returns>
        private static string GetSignatureName(IEnumerable<RenderedSignature> signatures, System.Guid? id)
        {
            if (id == null)
            {
                return null;
            }

            if (signatures == null)
            {
                return null;   
            }

            // The first match wins when ids repeat. No match gives null, so that default is left
            // unchanged by the caller.
            return signatures.FirstOrDefault(s => s.Id == id.Value)?.Name;
        }

        private void HideSignaturesDialog(string originalNewSignature)
        {
            // Null and "(none)" both become an empty string, so "(none)" is written as "".
            string newSignature = originalNewSignature == null ||
                                  string.Equals(originalNewSignature, NoSignatureName)
                ? string.Empty
                : originalNewSignature;
            Trace.TraceInformation(
                "Preventing the Outlook signature dialog from being shown by setting the common new signature to '{0}'.",
                newSignature);
            _registryEditor.CommonNewSignature = newSignature;
        }

        /// <summary>Sets the Outlook settings for a given <paramref name="address"/>.</summary>
        /// <param name="profile">The profile the <paramref name="address"/> object belongs to.</param>
        /// <param name="address">The mail address of the default sender user.</param>
        /// <param name="defaultNew">
        /// The default signatures for a new email. <c>null</c> to set to none.</param>
        /// <param name="defaultReply">
        /// The default signatures for a reply message (cc as well). <c>null</c> to set to none.</param>
        /// <param name="disableSignatureSelection">
        /// <c>true</c> to prevent attached and new emails from showing the signature selection dialog box.
        /// </param>
        /// <param name="multiProfile">
        /// <c>true</c> if there is more than one address in Outlook; otherwise, <c>false</c>.
        /// </param>
        /// <returns><c>true</c> if Outlook must be restarted; otherwise, <c>false</c>.</returns>
        /// <remarks>COM interop for Word does not support changing the default signatures for other
        /// addresses in the same Outlook profile. The same is also true for common default signatures.
        /// Also, common default signatures cannot be manipulated with other COM objects
        /// from the Outlook object model. By reverse engineering the registry structure on Windows 7,
        /// we are able to change profile default signatures and common default signatures (for the sender's address)
        /// without restarting Outlook, but only before Outlook is started. The Outlook user interface provides no
        /// way to change the default signatures of the sender address or different addresses
        /// to a signature with a different name.</remarks>
        private bool SetOutlookSettings(OutlookProfile profile, MailAddress address,
            string defaultNew, string defaultReply, bool disableSignatureSelection, bool multiProfile)
        {
            // Common values are backed up only when neither backup exists, so a later run never
            // overwrites the user's original with values this class wrote. A missing value is
            // stored as an empty string, so the next run still sees a backup and skips this step.
            if (_registryEditor.DuplicateCommonNewSignature == null && _registryEditor.DuplicateCommonReplySignature == null)
            {
                Trace.WriteLine(new { Cls, Method = nameof(SetOutlookSettings), Op = "backup common new+reply sigs" });
                _registryEditor.DuplicateCommonNewSignature = _registryEditor.CommonNewSignature ?? string.Empty;
                _registryEditor.DuplicateCommonReplySignature = _registryEditor.CommonReplySignature ?? string.Empty;
            }
            else
            {
                Trace.WriteLine(new { Cls, Method = nameof(SetOutlookSettings), Op = "skip backup common new+reply sigs" });
            }

            string duplicateProfileNewSignature = _registryEditor.GetDuplicateProfileNewSignature(profile, address);
            string duplicateProfileReplySignature = _registryEditor.GetDuplicateProfileReplySignature(profile, address);
            // Profile values are backed up only when neither profile backup exists. A missing
            // profile value writes no backup, so the next run checks again.
            if (duplicateProfileNewSignature == null && duplicateProfileReplySignature == null)
            {
                string profileNewSignature = _registryEditor.GetProfileNewSignature(profile, address);
                if (profileNewSignature != null)
                {
                    Trace.WriteLine(new { Cls, Method = nameof(SetOutlookSettings), Op = "backup profile new sig" });
                    _registryEditor.SetDuplicateProfileNewSignature(profile, address, profileNewSignature);
                }
                else
                {
                    Trace.WriteLine(new { Cls, Method = nameof(SetOutlookSettings), Op = "no profile new sig to backup" });
                }

                string profileReplySignature = _registryEditor.GetProfileReplySignature(profile, address);
                if (profileReplySignature != null)
                {
                    Trace.WriteLine(new { Cls, Method = nameof(SetOutlookSettings), Op = "backup profile reply sig" });
                    _registryEditor.SetDuplicateProfileReplySignature(profile, address, profileReplySignature);
                }
                else
                {
                    Trace.WriteLine(new { Cls, Method = nameof(SetOutlookSettings), Op = "no profile reply sig to backup" });
                }
            }
            else
            {
                Trace.WriteLine(new { Cls, Method = nameof(SetOutlookSettings), Op = "skip backup profile new+reply sigs" });
            }

            Trace.TraceInformation("Clearing common mail settings.");
            // Common mail settings are cleared on every call, before any common default is written
            // below.
            _registryEditor.ClearCommonMailSettings();
            // An empty or null name means no default of that kind is written. It does not clear
            // the default.
            bool hasDefaultNew = !string.IsNullOrEmpty(defaultNew);
            bool hasDefaultReply = !string.IsNullOrEmpty(defaultReply);

            string originalNewSignature = string.Empty;
            bool changedCommonNew = false;
            bool changedCommonReply = false;

            bool commonSet = false;
            if (multiProfile)
            {
                Trace.TraceInformation("Not setting common default signatures because there are multiple addresses in Outlook.");
                // With several addresses the common defaults are left alone, and the dialog is
                // always allowed, through ShowSignaturesDialog.
                disableSignatureSelection = false;
            }
            else
            {
                // Word is used only while Outlook runs. The remarks above note that registry
                // changes alone take effect only before Outlook starts.
                if (_outlook.IsRunning)
                {
                    try
                    {
                        using (IWordApplication wordApplication = _wordApplicationFactory.CreateWordApplication())
                        {
                            IEmailSignature signature = wordApplication.EmailOptions.EmailSignature;
                            // This is kept for HideSignaturesDialog. It stays empty when Word is
                            // not used or fails before this read.
                            originalNewSignature = signature.NewMessageSignature;

                            // Through Word the defaults are applied without comparing to the
                            // current value, so any non-empty default counts as changed.
                            changedCommonNew = hasDefaultNew;
                            if (changedCommonNew)
                            {
                                signature.NewMessageSignature = defaultNew;
                            }

                            changedCommonReply = hasDefaultReply;
                            if (changedCommonReply)
                            {
                                signature.ReplyMessageSignature = defaultReply;
                            }
                        }

                        // This is reached only if the using block, including Dispose, finished
                        // without throwing. A failure after a property was set leaves commonSet
                        // false, and the registry comparison below decides again.
                        commonSet = true;
                    }
                    catch (System.Exception e)
                    {
                        Trace.TraceInformation("Default signatures could not be updated using Word. {0}", e.Message);
                    }
                }
                else
                {
                    Trace.TraceInformation("Not setting default signatures with Word because Outlook is not running.");
                }

                // Without Word, only values that differ from the registry are counted as changed.
                // This keeps unnecessary writes out and keeps the dialog handling below correct.
                if (!commonSet)
                {
                    changedCommonNew = hasDefaultNew &&
                                       !string.Equals(_registryEditor.CommonNewSignature, defaultNew);
                    changedCommonReply = hasDefaultReply &&
                                         !string.Equals(_registryEditor.CommonReplySignature, defaultReply);
                    Trace.TraceInformation(
                        "Common default signatures were not set by Word. Change common new: {0}, Change common reply: {1}",
                        changedCommonNew, changedCommonReply);
                }

                // The registry is written even after Word succeeded, so both hold the same common
                // default.
                if (changedCommonNew)
                {
                    Trace.TraceInformation("Changing common default new signature to {0}", defaultNew);
                    _registryEditor.CommonNewSignature = defaultNew ?? string.Empty;
                }

                if (changedCommonReply)
                {
                    Trace.TraceInformation("Changing common default reply signature to {0}", defaultReply);
                    _registryEditor.CommonReplySignature = defaultReply ?? string.Empty;
                }
            }

            // Profile defaults are written even with several addresses, but only when they differ,
            // so the restart flag reflects real changes.
            bool changedProfileNew = hasDefaultNew && !string.Equals(_registryEditor.GetProfileNewSignature(profile, address), defaultNew);
            if (changedProfileNew)
            {
                Trace.TraceInformation("Changing profile default new signature for {0} to '{1}'", address, defaultNew);
                _registryEditor.SetProfileNewSignature(profile, address, defaultNew ?? string.Empty);
            }
            else
            {
                Trace.TraceInformation("Profile default new signature for {0} should not be changed.", address);
            }

            bool changedProfileReply = hasDefaultReply && !string.Equals(_registryEditor.GetProfileReplySignature(profile, address), defaultReply);
            if (changedProfileReply)
            {
                Trace.TraceInformation("Changing profile default reply signature for {0} to '{1}'",
                    address, defaultReply);
                _registryEditor.SetProfileReplySignature(profile, address, defaultReply ?? string.Empty);
            }
            else
            {
                Trace.TraceInformation("Profile default reply signature for {0} should not be changed.", address);
            }

            if (disableSignatureSelection)
            {
                // The dialog is hidden only when neither common value changed in this call.
                // HideSignaturesDialog writes CommonNewSignature, and here it would replace a
                // default that was just set.
                if (!changedCommonNew && !changedCommonReply)
                {
                    HideSignaturesDialog(originalNewSignature);
                }
            }
            else
            {
                ShowSignaturesDialog();
            }

            // A restart is reported only when a profile value changed and Word did not also apply
            // the common defaults. For example, Outlook not running with a changed profile new
            // signature returns true, while the same change after a successful Word update returns
            // false.
            if (!commonSet && (changedProfileNew || changedProfileReply))
            {
                Trace.TraceInformation(
                    "Outlook must be restarted because the profile default new/reply was changed without also changing the common default new/reply with Word.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the default profile settings (if allowed for the <paramref name="address"/>
        /// using the settings defined in the <paramref name="address"/> object.
        /// </summary>
        /// <param name="profile">The profile to be updated.</param>
        /// <param name="address">Defines the address to be updated and default settings.</param>
        /// <param name="multiProfile">
        /// <c>true</c> if there is more than one address in Outlook; otherwise, <c>false</c>.
        /// </param>
        /// <returns><see langword="true"/> if Outlook must be restarted; otherwise, <see langword="false"/>.</returns>
        private bool SetOutlookSettings(OutlookProfile profile, ProfileAddress address, bool multiProfile)
        {
            // Each early return reports that no restart is needed for this address.
            if (!address.CanHaveDefaultSignatures)
            {
                Trace.TraceInformation("Not setting default signature for {0} because it is not a mailbox that can have a default signature.", address.Address);
                return false;
            }

            SignatureOutlookSettings s = address.Settings;
            IReadOnlyCollection<RenderedSignature> signatures = address.Signatures;
            if (s == null)
            {
                Trace.TraceInformation("Not setting default signature for {0} because no default signature settings are present.", address.Address);
                return false;
            }

            if (signatures == null)
            {
                Trace.TraceInformation("Not setting default signature for {0} because no signatures are present.", address.Address);
                return false;
            }

            // An id of null, or one not in the list, yields null, and the called method then
            // leaves that default untouched.
            string newSignature = GetSignatureName(signatures, s.DefaultNew);
            string replySignature = GetSignatureName(signatures, s.DefaultReply);
            bool disableSignatureSelection = s.DisableSignatureSelection;

            return SetOutlookSettings(profile, address.Address, newSignature, replySignature,
                disableSignatureSelection, multiProfile);
        }

        private void ShowSignaturesDialog()
        {
            Trace.TraceInformation(
                "Allowing the Outlook signature dialog to be shown by clearing common mail settings.");
            // Clearing common mail settings is what allows the dialog to show again.
            // HideSignaturesDialog writes the common new signature instead.
            _registryEditor.ClearCommonMailSettings();
        }

        /// <summary>
        /// Restores duplicated original profile and common Outlook signature settings.
        /// </summary>
        public void Reset()
        {
            // Common values are reset before each profile address is restored from its own backup.
            ResetCommon();
            ResetProfiles();
        }

        private void ResetProfiles()
        {
            IEnumerable<OutlookProfile> allProfiles = _registryEditor.GetOutlookProfiles(false);
            foreach (OutlookProfile profile in allProfiles)
            {
                foreach (ProfileAddress address in profile.Addresses)
                {
                    ResetProfile(profile, address.Address);
                }
            }
        }

        private void ResetProfile(OutlookProfile profile, MailAddress address)
        {
            Trace.WriteLine(new { Cls, Method = nameof(ResetProfile), Profile = profile.RegistryPath });
            // restore any duplicate new sig
            string duplicateNew = _registryEditor.GetDuplicateProfileNewSignature(profile, address);
            if (duplicateNew != null)
            {
                Trace.WriteLine(new { Cls, Method = nameof(ResetProfile), Op = "restore profile new sig" });
                // The backup is restored first and then removed, so the next run backs up the
                // restored value again.
                _registryEditor.SetProfileNewSignature(profile, address, duplicateNew);
                _registryEditor.ClearDuplicateProfileNewSignature(profile, address);
            }
            else
            {
                Trace.WriteLine(new { Cls, Method = nameof(ResetProfile), Op = "no dupe profile new sig to restore" });
            }

            // restore any duplicate reply sig
            string duplicateReply = _registryEditor.GetDuplicateProfileReplySignature(profile, address);
            if (duplicateReply != null)
            {
                Trace.WriteLine(new { Cls, Method = nameof(ResetProfile), Op = "restore profile reply sig" });
                // The reply backup follows the same rule: restore, then remove.
                _registryEditor.SetProfileReplySignature(profile, address, duplicateReply);
                _registryEditor.ClearDuplicateProfileReplySignature(profile, address);
            }
            else
            {
                Trace.WriteLine(new { Cls, Method = nameof(ResetProfile), Op = "no dupe profile reply sig to restore" });
            }
        }

        private void ResetCommon()
        {
            Trace.WriteLine(new { Cls, Method = nameof(ResetCommon) });
            _registryEditor.ClearCommonMailSettings();

            // An empty backup means no common value existed before. It is not written back, so the
            // cleared state remains.
            if (!string.IsNullOrEmpty(_registryEditor.DuplicateCommonNewSignature))
            {
                _registryEditor.CommonNewSignature = _registryEditor.DuplicateCommonNewSignature;
            }

            if (!string.IsNullOrEmpty(_registryEditor.DuplicateCommonReplySignature))
            {
                _registryEditor.CommonReplySignature = _registryEditor.DuplicateCommonReplySignature;
            }

            // Removing the backups lets the next SetOutlookSettings take a fresh backup of the
            // restored values.
            _registryEditor.ClearDuplicateCommonMailSettings();
        }

        /// <summary>
        /// Gets the current configuration in Outlook for the default new signature for the given address.
        /// </summary>
        /// <param name="profile">The Outlook mail profile to read.</param>
        /// <param name="address">The Outlook SMTP address within <paramref name="profile"/> to read.</param>
        /// <returns>The name of the signature Outlook is configured to set for new email messages.</returns>
        public string GetDefaultNewName(OutlookProfile profile, MailAddress address)
        {
            return _registryEditor.GetProfileNewSignature(profile, address);
        }

        /// <summary>
        /// Gets the current configuration in Outlook for the default reply-forward signature for the given address.
        /// </summary>
        /// <param name="profile">The Outlook mail profile to read.</param>
        /// <param name="address">The Outlook SMTP address within <paramref name="profile"/> to read.</param>
        /// <returns>The name of the signature Outlook is configured to set for reply-forward email messages.</returns>
        public string GetDefaultReplyName(OutlookProfile profile, MailAddress address)
        {
            return _registryEditor.GetProfileReplySignature(profile, address);
        }

        /// <summary>Sets the Outlook settings for all allowed addresses in the given <paramref name="profile"/>.</summary>
        /// <param name="profile">Contains a collection of addresses to be updated.</param>
        /// <param name="multiProfile">
        /// <c>true</c> if there is more than one address in Outlook; otherwise, <c>false</c>.
        /// </param>
        /// <returns><see langword="true"/> if Outlook must be restarted; otherwise, <see langword="false"/>.</returns>
        public bool SetOutlookSettings(OutlookProfile profile, bool multiProfile)
        {
            bool restart = false;
            foreach (ProfileAddress address in profile.Addresses)
            {
                // The non-short-circuit |= runs every address even after one asks for a restart.
                // The result is true if any address needs one.
                restart |= SetOutlookSettings(profile, address, multiProfile);
            }

            return restart;
        }
    }
}
