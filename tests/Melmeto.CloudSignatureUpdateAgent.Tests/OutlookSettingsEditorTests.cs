/*
 * Checks that OutlookSettingsEditor saves the user's own default signatures once under duplicate
 * names and writes the service's defaults to the account and mail settings keys. It pushes them to
 * Word only while Outlook runs. A second test shows that settings without signature ids leave the
 * user's defaults in place.
 */
using System.Linq;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class OutlookSettingsEditorTests : TempFolderTest
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SavesTheOriginalDefaultsOnceAndSetsTheNewOnes(bool outlookRuns)
        {
            // The account key holds both originals, while the mail settings key has only
            // NewSignature.
            string account = Registry.AddProfile("Outlook", "jane@contoso.com") + @"\00000001";
            Registry.CurrentUser.OpenSubKey(account, true).SetValue("New Signature", "Mine");
            Registry.CurrentUser.OpenSubKey(account, true).SetValue("Reply-Forward Signature", "Mine short");
            Registry.CurrentUser.OpenSubKey(MailSettings, true).SetValue("NewSignature", "Mine");
            var office = new FakeOffice { IsRunning = outlookRuns };
            var editor = new OutlookSettingsEditor(RegistryEditor, office, office);
            OutlookProfile profile = ProfileWithSignatures("Contoso", "Contoso reply");

            // Without Word, Outlook reads the changed defaults only when it starts again.
            Assert.Equal(!outlookRuns, editor.SetOutlookSettings(profile, false));
            // The second call changes nothing and returns false. The saved copies below still hold
            // the first originals, which shows they are saved only once.
            Assert.False(editor.SetOutlookSettings(profile, false));

            Assert.Equal("Contoso", Value(account, "New Signature"));
            Assert.Equal("Contoso reply", Value(account, "Reply-Forward Signature"));
            Assert.Equal("Mine", Value(account, "Melmeto.Duplicate.New Signature"));
            Assert.Equal("Mine short", Value(account, "Melmeto.Duplicate.Reply-Forward Signature"));
            Assert.Equal("Contoso", Value(MailSettings, "NewSignature"));
            Assert.Equal("Contoso reply", Value(MailSettings, "ReplySignature"));
            Assert.Equal("Mine", Value(MailSettings, "Melmeto.Duplicate.NewSignature"));
            // Word gets the new defaults only while Outlook runs; otherwise its values stay null.
            Assert.Equal(outlookRuns ? "Contoso" : null, office.NewMessageSignature);
            Assert.Equal(outlookRuns ? "Contoso reply" : null, office.ReplyMessageSignature);
        }

        [Fact]
        public void LeavesTheUsersOwnDefaultsInWordWhenTheServiceSetsNone()
        {
            Registry.AddProfile("Outlook", "jane@contoso.com");
            Registry.CurrentUser.OpenSubKey(MailSettings, true).SetValue("NewSignature", "Mine");
            Registry.CurrentUser.OpenSubKey(MailSettings, true).SetValue("ReplySignature", "Mine short");
            var office = new FakeOffice { IsRunning = true, NewMessageSignature = "Mine", ReplyMessageSignature = "Mine short" };
            var editor = new OutlookSettingsEditor(RegistryEditor, office, office);
            OutlookProfile profile = ProfileWithSignatures("Contoso", "Contoso reply");
            // No ids for new messages or replies.
            profile.Addresses.Single().Settings = new SignatureOutlookSettings(null, null, true, 0, false, false);

            // Nothing changes, so the call returns false and both Word and the registry keep the
            // user's own names.
            Assert.False(editor.SetOutlookSettings(profile, false));

            Assert.Equal("Mine", office.NewMessageSignature);
            Assert.Equal("Mine short", office.ReplyMessageSignature);
            Assert.Equal("Mine", Value(MailSettings, "NewSignature"));
        }
    }
}
