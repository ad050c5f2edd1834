/*
 * Base class for tests that need a real temporary folder and a fake registry whose mail-client
 * signatures folder points into it. The constructor creates both before each test. Derived tests
 * build writers, profiles and registry reads on them, and Dispose deletes the folder tree
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.FileSystem;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    /// <summary>A temporary folder, removed after the test, and an Outlook whose signatures folder is in it.</summary>
    public abstract class TempFolderTest : IDisposable
    {
        /// <summary>
        /// Registry key path of the mail settings, available to derived tests.
        /// </summary>
        internal const string MailSettings = @"Software\Microsoft\Office\16.0\Common\MailSettings";

        protected TempFolderTest()
        {
            // Only the parent folder is created; the signatures folder is left to the test or the
            // code under test.
            Directory.CreateDirectory(Folder);
            Registry = FakeRegistry.WithOutlook(SignaturesFolder);
            RegistryEditor = new OutlookRegistryEditor(Registry);
        }

        /// <summary>
        /// Property initializers run before the constructor body, so Folder is already set when the
        /// constructor uses it.
        /// </summary>
        protected string Folder { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        protected string SignaturesFolder => Path.Combine(Folder, "Signatures");
        internal FakeRegistry Registry { get; }
        internal OutlookRegistryEditor RegistryEditor { get; }

        internal SignatureWriter CreateWriter() =>
            new SignatureWriter(new FileSystemWrapper(), RegistryEditor, new HtmlImageResizer(new HttpClient()));

        /// <summary>
        /// Reads a value under the fake current-user hive, opening the key without write access.
        /// </summary>
        internal object Value(string key, string name) => Registry.CurrentUser.OpenSubKey(key, false).GetValue(name);

        /// <summary>The only profile's only address, given two downloaded signatures for new messages and replies.</summary>
        internal OutlookProfile ProfileWithSignatures(string newName, string replyName)
        {
            // Single() throws unless the registry holds exactly one profile with exactly one
            // address.
            OutlookProfile profile = RegistryEditor.GetOutlookProfiles(false).Single();
            ProfileAddress address = profile.Addresses.Single();
            address.Signatures = new[]
            {
                SignatureWriterTests.CreateSignature(Guid.NewGuid(), newName),
                SignatureWriterTests.CreateSignature(Guid.NewGuid(), replyName),
            };
            // The settings take the first signature's id for new messages and the last one's id
            // for replies.
            address.Settings = new SignatureOutlookSettings(address.Signatures.First().Id, address.Signatures.Last().Id, true, 0, false, false);
            return profile;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
