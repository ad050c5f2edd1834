/*
 * Checks how OutlookRegistryEditor finds the Outlook version and reads a profile's addresses from
 * an in-memory registry. Each test gets a fresh FakeRegistry with the version key set. Results are
 * read through Addresses, which requires exactly one profile.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class OutlookRegistryEditorTests
    {
        private readonly FakeRegistry _registry = FakeRegistry.WithOutlook("Signatures");

        private string[] Addresses(bool includeAdditionalMailboxes) =>
            new OutlookRegistryEditor(_registry).GetOutlookProfiles(includeAdditionalMailboxes).Single().Addresses
                .Select(a => a.Address.Address + (a.CanHaveDefaultSignatures ? "" : " (additional)")).ToArray();

        [Fact]
        public void ReadsTheProfilesOfTheVersionThatCurVerNames()
        {
            // CurVer now names version 14, so the version 16 profile is ignored and the profile
            // under the Windows Messaging Subsystem key is read.
            _registry.ClassesRoot.OpenSubKey(@"Outlook.Application\CurVer", true).SetValue(null, "Outlook.Application.14");
            _registry.AddProfile("Outlook 2016", "jane@contoso.com");
            _registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Outlook\" +
                @"9375CFF0413111d3B88A00104B2A6676\00000001").SetValue("Account Name", "jane@fabrikam.com");

            Assert.Equal(new[] { "jane@fabrikam.com" }, Addresses(false));
        }

        [Theory]
        [InlineData(null, "does not exist")]
        [InlineData("", "has no value")]
        [InlineData("Outlook.Application", "has the invalid value 'Outlook.Application'")]
        public void WithoutAValidCurVerOutlookIsNotInstalled(string curVer, string message)
        {
            var registry = new FakeRegistry();
            // In the null case the CurVer key is never created.
            if (curVer != null) registry.ClassesRoot.CreateSubKey(@"Outlook.Application\CurVer").SetValue(null, curVer);

            var e = Assert.Throws<OutlookNotInstalledException>(() => new OutlookRegistryEditor(registry).GetOutlookVersion());

            Assert.Contains(message, e.Message);
        }

        [Theory]
        [InlineData(true, new[] { "jane@contoso.com", "john@contoso.com" })]
        [InlineData(false, new[] { "jane@contoso.com", "john@contoso.com", "old@contoso.com" })]
        public void ReadsTheAccountsBelowNextAccountIdOrElseAllOfThem(bool nextAccountId, string[] addresses)
        {
            // The second name is not an address and the fourth repeats the first in upper case;
            // neither is listed.
            string profile = _registry.AddProfile("Outlook", "jane@contoso.com", "Jane's POP account", "john@contoso.com", "JANE@contoso.com");
            // Key 00000010 is account 16, at or above NextAccountID 5, so it counts only once
            // NextAccountID is deleted.
            _registry.CurrentUser.CreateSubKey(profile + @"\00000010").SetValue("Account Name", "old@contoso.com");
            if (!nextAccountId) _registry.CurrentUser.OpenSubKey(profile, true).DeleteValue("NextAccountID");

            Assert.Equal(addresses, Addresses(false));
        }

        [Fact]
        public void AdditionalMailboxesAreReadOnlyWhenAskedAndCannotHaveDefaultSignatures()
        {
            string profile = _registry.AddProfile("Outlook", "jane@contoso.com");
            // The mailbox key sits beside the profile's account list key. It holds its address as
            // UTF-16 bytes with an SMTP prefix and a trailing NUL.
            string mailbox = profile.Substring(0, profile.LastIndexOf('\\')) + @"\13dbb0c8aa05101a9bb000aa002fc45a";
            _registry.CurrentUser.CreateSubKey(mailbox).SetValue("001f6641", Encoding.Unicode.GetBytes("SMTP:shared@contoso.com\0"));

            Assert.Equal(new[] { "jane@contoso.com" }, Addresses(false));
            Assert.Equal(new[] { "jane@contoso.com", "shared@contoso.com (additional)" }, Addresses(true));
        }
    }
}
