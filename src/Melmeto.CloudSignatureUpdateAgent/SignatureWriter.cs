/*
 * Writes rendered signatures into the signatures directory reported by the registry editor, and
 * removes or backs them up. For each signature, WriteSignatureAsync creates a "<name>_files"
 * folder holding a JSON metadata file, numbered image files and a filelist.xml manifest. Next to
 * that folder it writes .txt, .rtf and .htm files built from the signature's merged bodies. The
 * metadata file is what later lets RemoveMelmetoSignatures find the folders and sibling files this
 * class wrote, and lets GetSignatureIdAsync read an id back by name. Backup and restore copy the
 * whole directory to or from a sibling path with a fixed suffix, tracing and swallowing any error.
 */
#region Usings

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Melmeto.CloudSignatureUpdateAgent.FileSystem;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Activator = System.Activator;
using Version = System.Version;
using System.Xml;
using System.Xml.Serialization;

#endregion

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal sealed class SignatureWriter
        : ISignatureWriter
        , IBackup
    {
        #region fields

        private const int FileBufferSize = 4096;
        private const string FilesDirectorySuffix = "_files";
        /// <summary>
        /// Space through tilde, the printable ASCII range; ConvertPlainTextToRtf copies characters
        /// in this range literally and escapes all others.
        /// </summary>
        private const char FirstPrintableChar = '\x0020';
        private const char LastPrintableChar = '\x007E';
        private const string BackupDirectorySuffix = "_MelmetoBackup";
        /// <summary>
        /// Name of the JSON file placed in each "_files" folder; its presence is how
        /// RemoveMelmetoSignatures recognises a signature written here.
        /// </summary>
        private const string MetadataFileName = "MelmetoMetadata.txt";
        private const string MimeTypeImageJpeg = "image/jpeg";
        private const string MimeTypeImagePng = "image/png";
        private const string MimeTypeTextHtml = "text/html";
        private const string MimeTypeTextPlain = "text/plain";
        private const string NamespaceOffice = "urn:schemas-microsoft-com:office:office";
        private const string NamespaceVml = "urn:schemas-microsoft-com:vml";

        private const string Class = nameof(SignatureWriter);
        private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Manifest output has no XML declaration, no byte order mark, a one-space indent and CRLF
        /// line ends; CloseOutput is false so the MemoryStream in WriteManifestFileAsync stays
        /// readable after the writer is disposed.
        /// </summary>
        private static readonly XmlWriterSettings ManifestWriterSettings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = " ",
            NewLineChars = "\r\n",
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            OmitXmlDeclaration = true,
            CloseOutput = false,
        };

        private readonly IFileSystem _fileSystem;
        private readonly IHtmlImageResizer _htmlImageResizer;
        private readonly IOutlookRegistryEditor _registryEditor;

        /// <summary>
        /// The backup path is the signatures path with a suffix appended, so it is a sibling folder
        /// rather than a child: "Sigs" gives "Sigs_MelmetoBackup".
        /// </summary>
        private static string MakeBackupDirectory(string signaturesDirectory)
        {
            return signaturesDirectory + BackupDirectorySuffix;
        }

        #endregion

        #region .ctor

        public SignatureWriter(IFileSystem fileSystem, IOutlookRegistryEditor registryEditor, IHtmlImageResizer htmlImageResizer)
        {
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            _registryEditor = registryEditor ?? throw new ArgumentNullException(nameof(registryEditor));
            _htmlImageResizer = htmlImageResizer ?? throw new ArgumentNullException(nameof(htmlImageResizer));
        }

        #endregion

        #region methods

        /// <summary>
        /// Wraps the merged HTML body in a document whose root declares the v and o prefixes used
        /// by the VML elements added later, declares UTF-8 and links the File-List manifest at
        /// fileListPath. The body is inserted unescaped, and the builder is presized to the exact
        /// output length.
        /// </summary>
        private static string AddHtmlTags(string body, string fileListPath)
        {
            // ReSharper disable once StringLiteralTypo
            string openingTags = @"<html xmlns:v=""urn:schemas-microsoft-com:vml"" xmlns:o=""urn:schemas-microsoft-com:office:office"">"
                               + @"<head><meta charset=""utf-8""><link rel=""File-List"" href=""" + fileListPath + @"""></head><body>";

            StringBuilder builder = new StringBuilder(openingTags.Length + body.Length + "</body></html>".Length);

            builder.Append(openingTags);
            builder.Append(body);
            builder.Append("</body></html>");

            return builder.ToString();
        }

        /// <summary>
        /// Replaces each "cid:" reference with its file path by plain substring replacement,
        /// applied in dictionary enumeration order; an empty mapping returns html unchanged.
        /// </summary>
        private static string AdjustAttachmentPaths(string html, IReadOnlyDictionary<string, string> attachmentMappings)
        {
            return attachmentMappings.Aggregate(html, (current, mapping) => current.Replace(mapping.Key, mapping.Value));
        }

        /// <summary>
        /// Parses the HTML and replaces every img whose src exactly equals one of
        /// embeddedImagePaths with a VML shape; other images are left as they are. The whole
        /// document is serialized back, so the html/head/body wrapper from AddHtmlTags is kept.
        /// </summary>
        private static string ConvertEmbeddedImagesToVmlShapes(string html, IReadOnlyCollection<string> embeddedImagePaths)
        {
            using (IBrowsingContext browsingContext = BrowsingContext.New(Configuration.Default))
            using (IHtmlDocument dom = browsingContext.GetService<IHtmlParser>().ParseDocument(html))
            {
                browsingContext.Active = dom;

                bool addVmlImageShapeType = true;
                // ToArray takes a snapshot because replacing elements changes the live Images
                // collection during the loop.
                foreach (IHtmlImageElement image in dom.Images.ToArray())
                {
                    string src = image.GetAttribute("src");
                    if (!embeddedImagePaths.Contains(src))
                    {
                        continue;
                    }

                    List<INode> nodesInsteadOfImage = new List<INode>();

                    // Only the first converted image is preceded by the v:shapetype definition;
                    // every shape, including later ones, points at it through type="#_x0000_t75",
                    // so the definition appears once and before them all.
                    if (addVmlImageShapeType)
                    {
                        IElement shapeType = dom.CreateElement(NamespaceVml, "v:shapetype");
                        shapeType.SetAttribute("id", "_x0000_t75");
                        shapeType.SetAttribute("filled", "f");
                        nodesInsteadOfImage.Add(shapeType);
                    }

                    IElement vmlShape = dom.CreateElement(NamespaceVml, "v:shape");
                    vmlShape.SetAttribute("type", "#_x0000_t75");

                    StringBuilder styleBuilder = new StringBuilder();

                    // Set shape dimensions, if any.
                    // Note that Outlook only views dimensions in terms of inches.

                    string width = image.GetAttribute("width");
                    if (!string.IsNullOrWhiteSpace(width) && double.TryParse(width, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out double imageWidthInPx))
                    {
                        // Pixels become inches at 96 per inch: width="192" gives "width:2in;". A
                        // missing attribute, or one that does not parse as a number, adds nothing.
                        double widthInInches = imageWidthInPx / 96;
                        styleBuilder.Append("width:" + widthInInches.ToString(NumberFormatInfo.InvariantInfo) + "in;");
                    }

                    string height = image.GetAttribute("height");
                    if (!string.IsNullOrWhiteSpace(height) && double.TryParse(height, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out double imageHeightInPx))
                    {
                        double heightInInches = imageHeightInPx / 96;
                        styleBuilder.Append("height:" + heightInInches.ToString(NumberFormatInfo.InvariantInfo) + "in;");
                    }

                    // When neither dimension parsed, no style attribute is written.
                    if (styleBuilder.Length > 0)
                    {
                        vmlShape.SetAttribute("style", styleBuilder.ToString());
                    }

                    IElement vmlImageData = dom.CreateElement(NamespaceVml, "v:imagedata");
                    vmlImageData.SetAttribute("src", src);
                    // o:href gets the part after the first slash: "Work_files/image001.png" gives
                    // "image001.png"; with no slash IndexOf returns -1 and the whole src is used.
                    vmlImageData.SetAttribute(NamespaceOffice, "o:href", src.Substring(src.IndexOf('/') + 1));
                    vmlShape.AppendChild(vmlImageData);

                    nodesInsteadOfImage.Add(vmlShape);

                    // Replace image with VML shape.
                    image.Replace(nodesInsteadOfImage.ToArray());
                    // Cleared after the first replacement so later images do not repeat the
                    // shapetype.
                    addVmlImageShapeType = false;
                }

                StringBuilder stringBuilder = new StringBuilder();

                using (StringWriter writer = new StringWriter(stringBuilder))
                {
                    dom.ToHtml(writer);
                }

                return stringBuilder.ToString();
            }
        }

        private static string ConvertPlainTextToRtf(string text)
        {
            const string openingTags = "{\\rtf1\\ansi\\ansicpg1252\\deff0\\nouicompat\\deflang2057{\\fonttbl{\\f0\\fnil\\fcharset0 Calibri;}}"
                                     + "\\viewkind4\\uc1\\sl276\\slmult1\\f0\\fs22" + "\r\n";

            StringBuilder rtf = new StringBuilder(openingTags.Length + text.Length + "\r\n}".Length);

            rtf.Append(openingTags);

            foreach (char character in text)
            {
                if (character >= FirstPrintableChar && character <= LastPrintableChar)
                {
                    if (character == '\\' || character == '{' || character == '}')
                    {
                        rtf.Append('\\');
                    }

                    rtf.Append(character);
                }
                else
                {
                    rtf.Append("\\u");
                    rtf.Append((short) character);
                    rtf.Append('?');
                }
            }

            rtf.Append("\r\n}");
            return rtf.Replace(@"\u13?\u10?", "\\line ").ToString();
        }

        // internal for testing
        internal static string EscapeFileName(string name)
        {
            // Each pass finds the first invalid character and replaces every occurrence of it with
            // '_', so "a/b:c/d" becomes "a_b:c_d" and then "a_b_c_d". The loop ends once none is
            // left, and an empty name comes back unchanged. The invalid set is the platform's,
            // from Path.GetInvalidFileNameChars.
            while (true)
            {
                int offset = name.IndexOfAny(InvalidFileNameChars);

                if (offset == -1)
                {
                    return name;
                }

                name = name.Replace(name[offset], '_');
            }
        }

        /// <summary>
        /// Known image types get a fixed extension whatever the attachment name; anything else
        /// takes the extension of Name, which is empty when the name has none.
        /// </summary>
        private static string GetExtension(RenderedAttachment attachment)
        {
            switch (attachment.ContentType)
            {
                case MimeTypeImageJpeg:
                    return ".jpg";

                case MimeTypeImagePng:
                    return ".png";

                default:
                    return Path.GetExtension(attachment.Name);
            }
        }

        /// <summary>
        /// Concatenates the content of the non-null bodies whose ContentType equals contentType
        /// exactly (ordinal, case-sensitive). They are ordered by Position and then by their order
        /// among the matching bodies: bodies at positions 2, 1, 1, in that order, come out as the
        /// second, the third, then the first. No match gives an empty string.
        /// </summary>
        private static string GetMergedBody(RenderedSignature signature, string contentType)
        {
            StringBuilder builder = new StringBuilder();

            foreach (RenderedBody body in signature.Bodies.Where(b => b != null && string.Equals(b.ContentType, contentType, StringComparison.Ordinal))
                                                   .Select((b, i) => new
                                                               {
                                                                   Body = b,
                                                                   OriginalOrder = i,
                                                               })
                                                   .OrderBy(b => b.Body.Position)
                                                   .ThenBy(b => b.OriginalOrder)
                                                   .Select(b => b.Body))
            {
                builder.Append(body.Content);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Deletes everything inside path but keeps path itself; subfolders go through
        /// DeleteDirectory, which recurses back here.
        /// </summary>
        private void ClearDirectory(string path)
        {
            foreach (string file in _fileSystem.Directory.GetFiles(path))
            {
                this.DeleteFile(file);
            }

            foreach (string directory in _fileSystem.Directory.GetDirectories(path))
            {
                this.DeleteDirectory(directory);
            }
        }

        private void DeleteDirectory(string path)
        {
            this.ClearDirectory(path);

            // The non-recursive delete succeeds because ClearDirectory has already emptied the
            // folder.
            _fileSystem.Directory.Delete(path, false);
        }

        private void DeleteFile(string path)
        {
            // Attributes are reset first so that files written read-only by WriteTextFileAsync can
            // be deleted.
            _fileSystem.File.SetAttributes(path, FileAttributes.Normal);
            _fileSystem.File.Delete(path);
        }

        /// <summary>
        /// Searches the whole tree for metadata files. For a folder named like "Work_files", the
        /// suffix, matched case-insensitively only at the very end, is stripped to give "Work".
        /// Every top-level file matching "Work.*" (the .txt, .rtf and .htm siblings) is then
        /// deleted. The folder holding the metadata file is deleted in every case, even when its
        /// name lacks the suffix.
        /// </summary>
        private void RemoveMelmetoSignatures(string signaturesDirectory)
        {
            foreach (string filesDirectoryMetadataFilePath in _fileSystem.Directory.GetFiles(signaturesDirectory, MetadataFileName, SearchOption.AllDirectories))
            {
                string filesDirectoryPath = Path.GetDirectoryName(filesDirectoryMetadataFilePath);
                int? filesDirectorySuffixIndex = filesDirectoryPath?.IndexOf(FilesDirectorySuffix, filesDirectoryPath.Length - FilesDirectorySuffix.Length, StringComparison.OrdinalIgnoreCase);
                if (filesDirectorySuffixIndex >= 0)
                {
                    string signatureName = Path.GetFileName(filesDirectoryPath.Substring(0, filesDirectorySuffixIndex.Value));
                    foreach (string file in _fileSystem.Directory.GetFiles(signaturesDirectory, signatureName + ".*", SearchOption.TopDirectoryOnly))
                    {
                        this.DeleteFile(file);
                    }
                }

                this.DeleteDirectory(filesDirectoryPath);
            }
        }

        /// <summary>
        /// File.Create here overwrites any existing file; unlike WriteTextFileAsync, it resets no
        /// attributes first.
        /// </summary>
        private async Task WriteBinaryFileAsync(string path, byte[] bytes)
        {
            using (Stream fileStream = _fileSystem.File.Create(path, FileBufferSize, FileOptions.Asynchronous))
            {
                await fileStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Produces an xml root with an o:MainFile entry for mainFile and one o:File entry per
        /// file, in the order given. The document goes to a MemoryStream first and is then written
        /// to filelist.xml in filesDirectory in one asynchronous call. GetBuffer can be longer than
        /// the data, so only ms.Length bytes are written.
        /// </summary>
        private async Task WriteManifestFileAsync(string filesDirectory, string mainFile, IEnumerable<string> files)
        {
            // Using XmlWriterSettings for output control.
            XmlDocument xDoc = new XmlDocument();

            XmlElement xEl = xDoc.CreateElement(string.Empty, "xml", string.Empty);
            xEl.SetAttribute("xmlns:o", NamespaceOffice);
            xDoc.AppendChild(xEl);

            XmlElement mainEl = xDoc.CreateElement("o", "MainFile", NamespaceOffice);
            xEl.AppendChild(mainEl);
            mainEl.SetAttribute("HRef", mainFile);

            foreach (string file in files)
            {
                XmlElement fileEl = xDoc.CreateElement("o", "File", NamespaceOffice);
                xEl.AppendChild(fileEl);
                fileEl.SetAttribute("HRef", file);
            }

            using (MemoryStream ms = new MemoryStream())
            {
                // This using must end before the buffer is read, since disposing the writer
                // flushes its output into ms.
                using (XmlWriter w = XmlWriter.Create(ms, ManifestWriterSettings))
                {
                    xDoc.WriteTo(w);
                }

                using (Stream fileStream = _fileSystem.File.Create(Path.Combine(filesDirectory, "filelist.xml"), FileBufferSize, FileOptions.Asynchronous))
                {
                    await fileStream.WriteAsync(ms.GetBuffer(), 0, (int) ms.Length).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Serializes metadata to JSON through Newtonsoft; GetSignatureIdAsync reads the same file
        /// back and relies on its Id surviving the round trip.
        /// </summary>
        private async Task WriteMetadataFileAsync(string filesDirectory, SignatureMetadata metadata)
        {
            using (Stream file = _fileSystem.File.Create(Path.Combine(filesDirectory, MetadataFileName), FileBufferSize, FileOptions.Asynchronous))
            using (StreamWriter streamWriter = new StreamWriter(file))
            using (JsonTextWriter jsonWriter = new JsonTextWriter(streamWriter))
            {
                await JToken.FromObject(metadata).WriteToAsync(jsonWriter).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes one signature. Cancellation is checked once at the start and is otherwise only
        /// passed to the image resizer, so a write that has begun runs to the end.
        /// </summary>
        private async Task WriteSignatureAsync(System.Net.Mail.MailAddress address, RenderedSignature signature, string signaturesDirectory, CancellationToken cancel)
        {
            Trace.TraceInformation("Writing signature '{0}' ({1}) for {2}.", signature.Name, signature.Id, address);
            cancel.ThrowIfCancellationRequested();

            // Every file and folder name derives from the escaped name, the same escaping
            // GetSignatureIdAsync uses to find the metadata again.
            string name = EscapeFileName(signature.Name);

            string filesDirectoryName = name + FilesDirectorySuffix;
            string filesDirectoryPath = Path.Combine(signaturesDirectory, filesDirectoryName);
            _fileSystem.Directory.CreateDirectory(filesDirectoryPath);

            SignatureMetadata metadata = new SignatureMetadata(signature.Id, signature.Name, address.Address);
            await this.WriteMetadataFileAsync(filesDirectoryPath, metadata).ConfigureAwait(false);

            string plainText = GetMergedBody(signature, MimeTypeTextPlain);
            string plainTextPath = Path.Combine(signaturesDirectory, name + ".txt");
            // Encoding.Unicode is UTF-16; the StreamWriter writes its byte order mark at the start
            // of the new file.
            await this.WriteTextFileAsync(plainTextPath, plainText, Encoding.Unicode, signature.ReadOnly).ConfigureAwait(false);

            // The RTF is derived from the plain-text bodies, not from the HTML.
            string richText = ConvertPlainTextToRtf(plainText);
            string richTextPath = Path.Combine(signaturesDirectory, name + ".rtf");
            await this.WriteTextFileAsync(richTextPath, richText, Encoding.ASCII, signature.ReadOnly).ConfigureAwait(false);

            Dictionary<string, string> attachmentMappings = new Dictionary<string, string>();
            List<string> imageFileNames = new List<string>();

            int imageNumber = 0;
            // Only attachments whose ContentType starts with "image" (case-sensitive) are written.
            // Each gets a sequential name, so the first PNG becomes "image001.png". Its "cid:"
            // reference maps to a path relative to the signatures directory, such as
            // "Work_files/image001.png".
            foreach (RenderedAttachment attachment in signature.Attachments.Where(a => a.ContentType.StartsWith("image", StringComparison.Ordinal)))
            {
                string imageName = EscapeFileName($"image{++imageNumber:D3}{GetExtension(attachment)}");
                imageFileNames.Add(imageName);

                // Dictionary.Add throws on a repeated ContentId, which ends this signature's
                // write.
                attachmentMappings.Add("cid:" + attachment.ContentId, filesDirectoryName + "/" + imageName);

                string imagePath = Path.Combine(filesDirectoryPath, imageName);
                await this.WriteBinaryFileAsync(imagePath, attachment.Content).ConfigureAwait(false);
            }

            string html = GetMergedBody(signature, MimeTypeTextHtml);
            // The manifest link is relative to the .htm, which sits beside the "_files" folder.
            html = AddHtmlTags(html, filesDirectoryName + "/filelist.xml");
            // This must run before the VML step, which only recognises images whose src equals one
            // of the mapped paths.
            html = AdjustAttachmentPaths(html, attachmentMappings);

            html = await _htmlImageResizer.EnsureExplicitImageDimensionsAsync(
                    signaturesDirectory,
                    html,
                    cancel).ConfigureAwait(false);

            // The VML step reads width and height attributes, so it runs after the resizer call.
            html = ConvertEmbeddedImagesToVmlShapes(html, attachmentMappings.Values);

            string htmlPath = Path.Combine(signaturesDirectory, name + ".htm");
            await this.WriteTextFileAsync(htmlPath, html, Encoding.UTF8, signature.ReadOnly).ConfigureAwait(false);

            // The manifest lives inside the "_files" folder, so its main file is reached through
            // "../".
            await this.WriteManifestFileAsync(filesDirectoryPath, "../" + name + ".htm", imageFileNames).ConfigureAwait(false);
        }

        /// <summary>
        /// An existing file gets Normal attributes first, since File.Create cannot overwrite a
        /// read-only file. When readOnly is set, the attributes are afterwards replaced with
        /// ReadOnly alone.
        /// </summary>
        private async Task WriteTextFileAsync(string path, string content, Encoding encoding, bool readOnly)
        {
            if (_fileSystem.File.Exists(path))
            {
                _fileSystem.File.SetAttributes(path, FileAttributes.Normal);
            }

            using (Stream fileStream = _fileSystem.File.Create(path, FileBufferSize, FileOptions.Asynchronous))
            using (StreamWriter writer = new StreamWriter(fileStream, encoding))
            {
                await writer.WriteAsync(content).ConfigureAwait(false);
            }

            if (readOnly)
            {
                _fileSystem.File.SetAttributes(path, FileAttributes.ReadOnly);
            }
        }

        #endregion

        #region ISignatureWriter implementation

        /// <summary>
        /// Runs synchronously and returns a completed task; cancel is not consulted. The directory
        /// is created first so the enumeration below has a folder to read. With
        /// removeExistingSignatures every file and subfolder goes; otherwise only the signatures
        /// identified by a metadata file are removed.
        /// </summary>
        public Task ClearSignaturesAsync(bool removeExistingSignatures, CancellationToken cancel)
        {
            string signaturesDirectory = _registryEditor.GetSignaturesDirectory();

            _fileSystem.Directory.CreateDirectory(signaturesDirectory);

            if (removeExistingSignatures)
            {
                this.ClearDirectory(signaturesDirectory);
            }
            else
            {
                this.RemoveMelmetoSignatures(signaturesDirectory);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Finds the metadata file the way WriteSignatureAsync laid it out, "Work" giving
        /// "&lt;signatures&gt;\Work_files\MelmetoMetadata.txt", and returns its Id. A missing
        /// folder or file yields null; other I/O and JSON errors propagate.
        /// </summary>
        public async Task<Guid?> GetSignatureIdAsync(string name, CancellationToken cancel)
        {
            try
            {
                string signatureDirectory = Path.Combine(_registryEditor.GetSignaturesDirectory(), EscapeFileName(name) + FilesDirectorySuffix);
                string signatureMetadataFile = Path.Combine(signatureDirectory, MetadataFileName);

                using (Stream file = _fileSystem.File.OpenRead(signatureMetadataFile, FileBufferSize, FileOptions.Asynchronous))
                using (StreamReader streamReader = new StreamReader(file))
                using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
                {
                    JToken root = await JToken.ReadFromAsync(jsonReader, cancel).ConfigureAwait(false);
                    SignatureMetadata metadata = root.ToObject<SignatureMetadata>();
                    // ToObject yields null for a JSON null root, in which case null is returned.
                    return metadata?.Id;
                }
            }
            catch (IOException e) when (e is DirectoryNotFoundException || e is FileNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Starts every signature write at once and completes when all have finished; if any write
        /// fails, the returned task faults with their exceptions.
        /// </summary>
        public Task WriteSignaturesAsync(System.Net.Mail.MailAddress address, IReadOnlyCollection<RenderedSignature> signatures, CancellationToken cancel)
        {
            string path = _registryEditor.GetSignaturesDirectory();
            _fileSystem.Directory.CreateDirectory(path);

            return Task.WhenAll(signatures.Select(s => this.WriteSignatureAsync(address, s, path, cancel)));
        }

        #endregion

        #region IBackup

        /// <summary>
        /// True only when the backup folder exists; its contents are not checked. Each call reads
        /// the directory from the registry editor again and traces the result.
        /// </summary>
        bool IBackup.IsBackedUp
        {
            get
            {
                string signaturesDirectory = _registryEditor.GetSignaturesDirectory();
                string backupDirectory = MakeBackupDirectory(signaturesDirectory);
                var result = _fileSystem.Directory.Exists(backupDirectory);
                Trace.WriteLine(new { Class, Method = "get_IsBackedUp", signaturesDirectory, backupDirectory, result });
                return result;
            }
        }

        void IBackup.Backup()
        {
            SafeExecute(DoBackup, nameof(DoBackup));
        }

        private void DoBackup()
        {
            DoBackupRestore(BackupRestoreDirections.Backup);
        }

        void IBackup.Restore()
        {
            SafeExecute(DoRestore, nameof(DoRestore));
        }

        /// <summary>
        /// Runs act and traces its start, any exception together with each entry of its Data
        /// dictionary, and a closing status. Exceptions are not rethrown, so Backup and Restore
        /// return normally whether or not the copy succeeded. The finally entry is written on both
        /// paths.
        /// </summary>
        private static void SafeExecute(Action act, string op)
        {
            try
            {
                Trace.WriteLine(new { Class, op, status = "run" });
                act();
            }
            catch (Exception e)
            {
                Trace.WriteLine(new { Class, op, e });

                if (e.Data != null)
                {
                    foreach (DictionaryEntry p in e.Data)
                    {
                        Trace.WriteLine(new { Class, op, notice = "fault data", key = p.Key, value = p.Value });
                    }
                }
            }
            finally
            {
                Trace.WriteLine(new { Class, op, status = "ok" });
            }
        }

        private void DoRestore()
        {
            DoBackupRestore(BackupRestoreDirections.Restore);
        }

        /// <summary>
        /// Backup copies the signatures directory to the backup folder; Restore copies the backup
        /// folder back onto the signatures directory.
        /// </summary>
        private void DoBackupRestore(BackupRestoreDirections direction)
        {
            string signaturesDirectory = _registryEditor.GetSignaturesDirectory();
            string backupDirectory = MakeBackupDirectory(signaturesDirectory);

            string sourceDirectory = direction == BackupRestoreDirections.Restore ? backupDirectory : signaturesDirectory;
            string destinationDirectory = direction == BackupRestoreDirections.Backup ? backupDirectory : signaturesDirectory;

            _fileSystem.CopyDirectory(sourceDirectory, destinationDirectory);
        }

        private enum BackupRestoreDirections
        {
            Backup,
            Restore
        }

        #endregion
    }
}
