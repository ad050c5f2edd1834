/*
 * Tests writing downloaded signatures into a temporary signatures folder. A signature becomes HTML
 * with its image as a local file, plus plain text, RTF, a file list and a metadata file through
 * which the writer later maps a name back to its id. The tests also cover clearing the folder and
 * check that the image resizer releases a failed image response. Each test instance uses its own
 * folder under the temp path, and Dispose removes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.FileSystem;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class SignatureWriterTests : IDisposable
    {
        /// <summary>
        /// Image bytes for the inline attachment, only compared byte for byte with the written
        /// file.
        /// </summary>
        private static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

        /// <summary>
        /// The signatures folder sits inside a unique parent, so Dispose can delete everything a
        /// test created in one step.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Signatures");

        public void Dispose()
        {
            Directory.Delete(Path.GetDirectoryName(_directory), true);
        }

        private SignatureWriter CreateWriter()
        {
            // Uses the real file system and HTTP client and a fake registry whose signatures
            // folder is _directory.
            return new SignatureWriter(
                new FileSystemWrapper(),
                new OutlookRegistryEditor(FakeRegistry.WithOutlook(_directory)),
                new HtmlImageResizer(new HttpClient()));
        }

        /// <summary>
        /// Shared with other test classes. The HTML body refers to the attachment by content id
        /// "logo" at 96 by 48 pixels. The text body has braces that exercise RTF escaping.
        /// </summary>
        internal static RenderedSignature CreateSignature(Guid id, string name)
        {
            return new RenderedSignature(
                id,
                name,
                new[]
                {
                    new RenderedBody("<p>Jane Doe</p><img src=\"cid:logo\" width=\"96\" height=\"48\">", "text/html", BodyPosition.Above),
                    new RenderedBody("Jane Doe\r\nSales {EU}", "text/plain", BodyPosition.Above),
                },
                new[] { new RenderedAttachment(Png, "image/png", "logo", "logo.png", true) },
                false);
        }

        [Fact]
        public async Task WritesADownloadedSignatureIntoTheSignaturesFolder()
        {
            var id = Guid.NewGuid();
            SignatureWriter writer = CreateWriter();

            await writer.WriteSignaturesAsync(new MailAddress("jane@contoso.com"), new[] { CreateSignature(id, "Contoso") }, CancellationToken.None);

            // The img becomes a VML shape whose size is converted from pixels at 96 per inch: 96
            // px is 1in and 48 px is 0.5in.
            string html = File.ReadAllText(Path.Combine(_directory, "Contoso.htm"));
            Assert.Contains("<link rel=\"File-List\" href=\"Contoso_files/filelist.xml\">", html);
            Assert.Contains("<v:shape type=\"#_x0000_t75\" style=\"width:1in;height:0.5in;\">", html);
            Assert.Contains("<v:imagedata src=\"Contoso_files/image001.png\" o:href=\"image001.png\">", html);
            Assert.DoesNotContain("<img", html);
            // The attachment is saved as image001.png in the signature's _files folder, unchanged.
            Assert.Equal(Png, File.ReadAllBytes(Path.Combine(_directory, "Contoso_files", "image001.png")));
            Assert.Equal("Jane Doe\r\nSales {EU}", File.ReadAllText(Path.Combine(_directory, "Contoso.txt")));
            // In the RTF, CRLF becomes \line and braces are escaped with a backslash.
            Assert.EndsWith("Jane Doe\\line Sales \\{EU\\}\r\n}", File.ReadAllText(Path.Combine(_directory, "Contoso.rtf")));
            string manifest = File.ReadAllText(Path.Combine(_directory, "Contoso_files", "filelist.xml"));
            // The file list points back up to the main HTML file and lists the image.
            Assert.Contains("<o:MainFile HRef=\"../Contoso.htm\" />", manifest);
            Assert.Contains("<o:File HRef=\"image001.png\" />", manifest);
            Assert.Contains("\"Profile\":\"jane@contoso.com\"", File.ReadAllText(Path.Combine(_directory, "Contoso_files", "MelmetoMetadata.txt")));
            // The id is recovered through the metadata file; an unknown name yields null.
            Assert.Equal(id, await writer.GetSignatureIdAsync("Contoso", CancellationToken.None));
            Assert.Null(await writer.GetSignatureIdAsync("Unknown", CancellationToken.None));
        }

        [Theory]
        [InlineData(false, new[] { "Mine.htm" })]
        [InlineData(true, new string[0])]
        public async Task ClearingRemovesTheAgentsSignaturesAndTheOthersOnlyWhenAsked(bool removeExistingSignatures, string[] left)
        {
            SignatureWriter writer = CreateWriter();
            await writer.WriteSignaturesAsync(new MailAddress("jane@contoso.com"), new[] { CreateSignature(Guid.NewGuid(), "Contoso") }, CancellationToken.None);
            File.WriteAllText(Path.Combine(_directory, "Mine.htm"), "mine");

            // The agent's own files are always removed; the pre-existing Mine.htm goes only when
            // removeExistingSignatures is true.
            await writer.ClearSignaturesAsync(removeExistingSignatures, CancellationToken.None);

            Assert.Equal(left, Directory.GetFileSystemEntries(_directory).Select(Path.GetFileName));
        }

        [Fact]
        public async Task ReleasesTheAnswerOfAnImageServerThatFails()
        {
            Directory.CreateDirectory(_directory);
            var content = new WatchedContent();
            // The image server answers 404 with content that records its disposal.
            FakeHttp http = new FakeHttp().On("http://images.contoso.com/logo.png",
                _ => new HttpResponseMessage(HttpStatusCode.NotFound) { Content = content });

            string html = await new HtmlImageResizer(http.Client).EnsureExplicitImageDimensionsAsync(
                _directory, "<img src=\"http://images.contoso.com/logo.png\">", CancellationToken.None);

            // A failed fetch leaves the img without explicit dimensions.
            Assert.DoesNotContain("width", html);
            // Disposed content shows that the failed response was released.
            Assert.True(content.Disposed);
        }

        /// <summary>
        /// StringContent that records whether the overridden Dispose(bool) ran.
        /// </summary>
        private sealed class WatchedContent : StringContent
        {
            public WatchedContent() : base("Not found")
            {
            }

            public bool Disposed { get; private set; }

            protected override void Dispose(bool disposing)
            {
                Disposed = true;
                base.Dispose(disposing);
            }
        }
    }
}
