/*
 * Simulates an update on top of the user's own signature file and defaults, then runs the cleanup
 * entry point. It checks that files, registry values and roaming settings return to their earlier
 * state.
 */
using System.IO;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class CleanupTests : TempFolderTest
    {
        [Fact]
        public void TheCleanupSwitchBringsBackTheBackedUpSignaturesAndTheSavedRegistryValues()
        {
            string account = Registry.AddProfile("Outlook", "jane@contoso.com") + @"\00000001";
            Registry.CurrentUser.OpenSubKey(account, true).SetValue("New Signature", "Mine");
            Registry.CurrentUser.OpenSubKey(MailSettings, true).SetValue("NewSignature", "Mine");
            string mine = Path.Combine(SignaturesFolder, "Mine.htm");
            Directory.CreateDirectory(SignaturesFolder);
            File.WriteAllText(mine, "mine");
            SignatureWriter writer = CreateWriter();
            var office = new FakeOffice();
            var settingsEditor = new OutlookSettingsEditor(RegistryEditor, office, office);
            // What an update leaves: a backup, overwritten signatures, changed defaults and roaming turned off.
            ((IBackup)writer).Backup();
            // The backup must come before this overwrite, otherwise it would save the overwritten
            // content.
            File.WriteAllText(mine, "overwritten");
            settingsEditor.SetOutlookSettings(ProfileWithSignatures("Contoso", "Contoso reply"), false);
            RegistryEditor.DisableRoamingSignaturesBackup = -1;
            RegistryEditor.DisableRoamingSignatures = 1;
            var log = new FakeLog();

            // Returns 0 here, with everything restored and a CleanupCompleted entry logged.
            Assert.Equal(0, Program.Cleanup(writer, settingsEditor, RegistryEditor, log));

            Assert.Equal("mine", File.ReadAllText(mine));
            Assert.Equal("Mine", Value(account, "New Signature"));
            // The saved copies under the duplicate prefix are removed once their values are
            // restored.
            Assert.Null(Value(account, "Melmeto.Duplicate.New Signature"));
            Assert.Equal("Mine", Value(MailSettings, "NewSignature"));
            // ReplySignature had no earlier value, so it is deleted rather than restored.
            Assert.Null(Value(MailSettings, "ReplySignature"));
            Assert.Null(Value(MailSettings, "Melmeto.Duplicate.NewSignature"));
            // Both roaming values are removed, the backup value included.
            Assert.Null(RegistryEditor.DisableRoamingSignatures);
            Assert.Null(RegistryEditor.DisableRoamingSignaturesBackup);
            Assert.NotNull(log.Message(Logging.EventId.CleanupCompleted));
        }
    }
}
