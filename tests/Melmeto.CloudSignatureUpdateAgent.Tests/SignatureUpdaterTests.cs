/*
 * Runs one full update over a profile with two addresses. It downloads signatures per address,
 * writes the files, backs up the existing signature files and sets each account's new and reply
 * signatures in the fake registry. It returns the delay until the next run. The test then checks
 * the files, the backup folder, the registry values and the restart prompt.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class SignatureUpdaterTests : TempFolderTest
    {
        [Fact]
        public async Task WritesTheSignaturesOfEveryAddressBacksUpSetsTheDefaultsAndWaitsTheSmallestFrequency()
        {
            // The two addresses' accounts are read back under keys 00000001 and 00000002, in the
            // order given here.
            string profile = Registry.AddProfile("Outlook", "jane@contoso.com", "john@contoso.com");
            Directory.CreateDirectory(SignaturesFolder);
            // A file that existed before the update; it should be moved to the backup folder.
            File.WriteAllText(Path.Combine(SignaturesFolder, "Mine.htm"), "mine");
            var agent = new Agent().WithTenant("contoso.com");
            agent.Auth.Silent = sender => new Token("token");
            // The handler branches on the request body: the first address gets two signatures with
            // 3600 seconds, the second gets one with 1800.
            agent.Http.On(Agent.SignaturesUrl, body => body.Contains("jane@")
                ? Agent.Signatures(3600, SignatureWriterTests.CreateSignature(Guid.NewGuid(), "Contoso"), SignatureWriterTests.CreateSignature(Guid.NewGuid(), "Reply"))
                : Agent.Signatures(1800, SignatureWriterTests.CreateSignature(Guid.NewGuid(), "Contoso")));
            var office = new FakeOffice();
            var updater = new SignatureUpdater(
                agent.Log, RegistryEditor, agent.CreateDownloader(), CreateWriter(), new OutlookSettingsEditor(RegistryEditor, office, office), agent.Ui);

            TimeSpan delay = await updater.UpdateSignaturesAsync(CancellationToken.None);

            // The smaller frequency wins: 1800 seconds is 30 minutes.
            Assert.Equal(TimeSpan.FromMinutes(30), delay);
            // With two addresses, every file name carries its address.
            foreach (string name in new[] { "Contoso (jane@contoso.com)", "Reply (jane@contoso.com)", "Contoso (john@contoso.com)" })
            {
                Assert.True(File.Exists(Path.Combine(SignaturesFolder, name + ".htm")), name);
            }

            Assert.Equal(new[] { "Mine.htm" }, Directory.GetFiles(SignaturesFolder + "_MelmetoBackup").Select(Path.GetFileName));
            // The first address's new signature is its first signature and its reply signature is
            // its second.
            Assert.Equal("Contoso (jane@contoso.com)", Value(profile + @"\00000001", "New Signature"));
            Assert.Equal("Reply (jane@contoso.com)", Value(profile + @"\00000001", "Reply-Forward Signature"));
            Assert.Equal("Contoso (john@contoso.com)", Value(profile + @"\00000002", "Reply-Forward Signature"));
            // The user is asked to restart once for the whole run, not once per address.
            Assert.Equal(1, agent.Ui.RestartPrompts);
        }
    }
}
