/*
 * Reads and applies Outlook signature settings for a profile; SetOutlookSettings reports whether
 * it changed anything.
 */
using System.Net.Mail;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal interface IOutlookSettingsEditor
    {
        string GetDefaultNewName(
            OutlookProfile profile, MailAddress address);

        string GetDefaultReplyName(
            OutlookProfile profile, MailAddress address);

        void Reset();

        // returns True if changes was made
        bool SetOutlookSettings(
            OutlookProfile profile, bool multiProfile);
    }
}
