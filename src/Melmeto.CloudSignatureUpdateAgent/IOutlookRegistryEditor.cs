using System.Collections.Generic;
using System.Net.Mail;

namespace Melmeto.CloudSignatureUpdateAgent
{
    /// <summary>
    /// Reads and writes Outlook signature settings in the registry: the common defaults, names per
    /// profile and per address, and a Duplicate copy of each.
    /// </summary>
    internal interface IOutlookRegistryEditor
    {
        /// <summary>
        /// These hold signature names, not signature content.
        /// </summary>
        string CommonNewSignature { get; set; }
        string CommonReplySignature { get; set; }
        /// <summary>
        /// Nullable, so that a missing registry value can be told apart from 0.
        /// </summary>
        int? DisableRoamingSignatures { get; set; }
        int? DisableRoamingSignaturesBackup { get; set; }
        /// <summary>
        /// Each Duplicate member mirrors a regular one. Only Duplicate per-profile values have
        /// clear methods; regular ones change through their setters.
        /// </summary>
        string DuplicateCommonNewSignature { get; set; }
        string DuplicateCommonReplySignature { get; set; }

        // Delete CommonX settings
        void ClearCommonMailSettings();

        // Delete Duplicate CommonX settings
        void ClearDuplicateCommonMailSettings();

        // Return the profile list from the registry
        IEnumerable<OutlookProfile> GetOutlookProfiles(
            bool includeAdditionalMailboxes);

        // Return the current outlook version
        int GetOutlookVersion();

        // Get New signature name held in Profile\Eas
        string GetProfileNewSignature(
            OutlookProfile profile, MailAddress address);

        // Get Reply signature name held in Profile\Eas
        string GetProfileReplySignature(
            OutlookProfile profile, MailAddress address);

        // Get Duplicate New signature name held in Profile\Eas
        string GetDuplicateProfileNewSignature(
            OutlookProfile profile, MailAddress address);

        // Get Duplicate Reply signature name held in Profile\Eas
        string GetDuplicateProfileReplySignature(
            OutlookProfile profile, MailAddress address);

        // Fetch the signature directory from the registry
        string GetSignaturesDirectory();

        // Set New signature name held in Profile\Eas
        void SetProfileNewSignature(
            OutlookProfile profile, MailAddress address, string defaultNew);

        // Set Reply signature name held in Profile\Eas
        void SetProfileReplySignature(
            OutlookProfile profile, MailAddress address, string defaultReply);

        // Set Duplicate Profile\Eas new signature name
        void SetDuplicateProfileNewSignature(
            OutlookProfile profile, MailAddress address, string defaultNew);

        // Set Duplicate Profile\Eas reply signature name
        void SetDuplicateProfileReplySignature(
            OutlookProfile profile, MailAddress address, string defaultReply);

        // Clear Duplicate Profile\Eas new signature name
        void ClearDuplicateProfileNewSignature(
            OutlookProfile profile, MailAddress address);

        // Clear Duplicate Profile\Eas reply signature name
        void ClearDuplicateProfileReplySignature(
            OutlookProfile profile, MailAddress address);
    }
}
