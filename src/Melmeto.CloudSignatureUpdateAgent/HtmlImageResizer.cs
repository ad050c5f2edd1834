/*
 * Fills in missing width and height attributes on every img element of an HTML string and returns
 * the reserialized document. The public EnsureExplicitImageDimensionsAsync parses the HTML with
 * AngleSharp and runs the private per-image overload for all images at once. That overload reads
 * the existing attributes through TryGetPixelSize and, when one is absent, gets the bitmap's pixel
 * size from GetImageDimensionsAsync. Relative and file: sources are read from disk only when they
 * resolve inside the signatures directory, http and https sources are downloaded with the injected
 * HttpClient, and WPF's BitmapFrame decodes the bytes. Sizing failures are traced and leave the
 * image as it is; a requested cancellation is rethrown.
 */
namespace Melmeto.CloudSignatureUpdateAgent
{
    using AngleSharp;
    using AngleSharp.Dom;
    using AngleSharp.Html.Dom;
    using AngleSharp.Html.Parser;

    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media.Imaging;

    internal sealed class HtmlImageResizer : IHtmlImageResizer
    {
        #region Constructor

        public HtmlImageResizer(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        #endregion

        #region fields

        readonly HttpClient _httpClient;

        #endregion
        #region private methods

        /// <summary>
        /// An image is changed only when src parses as a URI and each of width and height is
        /// missing, empty or a plain invariant number. A value like "100px" or "50%" makes
        /// TryGetPixelSize fail, and the image is skipped. When both attributes are present, no
        /// lookup happens.
        /// </summary>
        private async Task EnsureExplicitImageDimensionsAsync(Uri signaturesDirectory,
            IHtmlImageElement image, CancellationToken cancel)
        {
            Uri.TryCreate(image.GetAttribute("src"), UriKind.RelativeOrAbsolute, out Uri uri);
            double? htmlWidth;
            double? htmlHeight;
            // if widthAttr/heightAttr return null, then width/height are missing, otherwise they're valid
            if (uri != null && TryGetPixelSize(image.GetAttribute("width"), out htmlWidth) &&
                TryGetPixelSize(image.GetAttribute("height"), out htmlHeight))
            {
                if (htmlWidth == null || htmlHeight == null)
                {
                    Size? dimensions = await GetImageDimensionsAsync(signaturesDirectory, uri, cancel)
                        .ConfigureAwait(false);
                    if (dimensions != null)
                    {
                        double width = dimensions.Value.Width;
                        double height = dimensions.Value.Height;
                        if (htmlWidth == null)
                        {
                            // Keeps the aspect ratio: a 200x100 bitmap with height="50" gets width
                            // 50*(200/100)=100. With neither attribute set, the raw pixel width
                            // 200 is used. The height > 0 test keeps a zero-height frame out of
                            // the ratio.
                            double computedWidth = htmlHeight != null && height > 0
                                ? htmlHeight.Value*(width/height)
                                : width;
                            // Invariant formatting writes a dot as the decimal separator, the same
                            // form TryGetPixelSize parses.
                            image.SetAttribute("width",
                                computedWidth.ToString(NumberFormatInfo.InvariantInfo));
                        }
                        if (htmlHeight == null)
                        {
                            // Mirror case: width="100" on a 200x100 bitmap gives height
                            // 100/(200/100)=50.
                            double computedHeight = htmlWidth != null && height > 0
                                ? htmlWidth.Value/(width/height)
                                : height;
                            image.SetAttribute("height",
                                computedHeight.ToString(NumberFormatInfo.InvariantInfo));
                        }
                    }
                }
            }
        }

        private Size GetImageDimensions(byte[] bytes)
        {
            // BitmapFrame.Create decodes the first frame only, and its pixel size, not a
            // DPI-scaled size, is returned.
            using (MemoryStream stream = new MemoryStream(bytes, false))
            {
                BitmapFrame frame = BitmapFrame.Create(stream
                    , BitmapCreateOptions.IgnoreColorProfile
                    , BitmapCacheOption.None);
                return new Size(frame.PixelWidth, frame.PixelHeight);
            }
        }

        private async Task<Size?> GetImageDimensionsAsync(Uri signaturesDirectory, Uri uri,
            CancellationToken cancel)
        {
            try
            {
                // A relative src is resolved against the directory Uri, which ends in a backslash.
                // C:\Sig\ plus a_files/x.png gives C:\Sig\a_files\x.png, while ../x.png gives
                // C:\x.png, which the containment check refuses.
                if (!uri.IsAbsoluteUri)
                {
                    // image is a file path relative to the html
                    string relativePath = new Uri(signaturesDirectory, uri).LocalPath;
                    if (!IsInsideDirectory(signaturesDirectory, relativePath))
                    {
                        Trace.TraceWarning("Image {0} is outside the signatures directory.", uri);
                        return null;
                    }
                    return GetImageDimensionsFromFile(relativePath);
                }
                if (uri.IsFile)
                {
                    // image is a file
                    string path = uri.LocalPath;
                    if (!IsInsideDirectory(signaturesDirectory, path))
                    {
                        Trace.TraceWarning("Image {0} is outside the signatures directory.", uri);
                        return null;
                    }
                    return GetImageDimensionsFromFile(path);
                }
                // Any other absolute scheme falls through to return null.
                if (string.Equals("http", uri.Scheme, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("https", uri.Scheme, StringComparison.OrdinalIgnoreCase))
                {
                    // image is downloaded
                    return await GetImageDimensionsFromHttpAsync(uri, cancel).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancel.IsCancellationRequested)
            {
                // Decode errors, I/O errors and the TimeoutException from the HTTP path all end
                // here and leave the image unchanged. Only an OperationCanceledException raised
                // while cancel is set escapes.
                Trace.TraceWarning("Unable to get image dimensions for {0}. {1}", uri, ex);
            }
            return null;
        }

        /// <summary>
        /// A string prefix test on normalized full paths that ignores case. The added trailing
        /// backslash stops C:\SigOld\x.png from matching a C:\Sig base.
        /// </summary>
        private static bool IsInsideDirectory(Uri directory, string path)
        {
            string basePath = Path.GetFullPath(directory.LocalPath);
            if (!basePath.EndsWith(@"\"))
            {
                basePath += @"\";
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private Size GetImageDimensionsFromFile(string path)
        {
            Trace.TraceInformation("Getting image dimensions for {0}", path);
            byte[] bytes = File.ReadAllBytes(path);
            return GetImageDimensions(bytes);
        }

        private async Task<Size?> GetImageDimensionsFromHttpAsync(Uri uri, CancellationToken cancel)
        {
            try
            {
                Trace.TraceInformation("Getting image dimensions for {0}", uri);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
                using (HttpResponseMessage response = await _httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancel).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Trace.TraceWarning("Unable to get image dimensions for {0}. {1} {2}",
                            uri, (int)response.StatusCode, response.StatusCode);
                        return null;
                    }
                    if (response.Content == null)
                    {
                        Trace.TraceWarning("Unable to get image dimensions for {0}. No content.", uri);
                        return null;
                    }
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    return GetImageDimensions(bytes);
                }
            }
            catch (OperationCanceledException ex)
            when (!cancel.IsCancellationRequested)
            {
                // A cancellation the caller did not request is treated as a timeout and rethrown
                // as TimeoutException, which GetImageDimensionsAsync traces.
                throw new TimeoutException("Timed out downloading " + uri,
                    ex);
            }
        }

        /// <summary>
        /// Returns true with null for a missing or empty value and true with the number for "120"
        /// or "1.5e2" (150). It returns false for anything else, such as "120px", which makes the
        /// caller skip the image.
        /// </summary>
        private bool TryGetPixelSize(string value, out double? px)
        {
            if (string.IsNullOrEmpty(value))
            {
                px = null;
                return true;
            }
            if (double.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out var temp))
            {
                px = temp;
                return true;
            }
            px = null;
            return false;
        }
        #endregion
        #region IHtmlImageResizer

        public async Task<string> EnsureExplicitImageDimensionsAsync(string signaturesDirectory, string html,
            CancellationToken cancel)
        {
            // The trailing backslash lets relative sources resolve inside the directory rather
            // than beside it: C:\Sig becomes C:\Sig\. A relative directory string makes the Uri
            // constructor throw.
            Uri signaturesDirectoryUri = new Uri(
                signaturesDirectory.EndsWith(@"\") ? signaturesDirectory : signaturesDirectory + @"\",
                UriKind.Absolute);
            using (IBrowsingContext browsingContext = BrowsingContext.New(Configuration.Default))
            {
                using (IHtmlDocument htmlDoc = browsingContext.GetService<IHtmlParser>().ParseDocument(html))
                {
                    browsingContext.Active = htmlDoc;
                    // Lookups run concurrently, and each writes only its own element. WhenAll
                    // waits for all of them and rethrows if any one throws.
                    await Task.WhenAll(htmlDoc.Images.Select(image =>
                        EnsureExplicitImageDimensionsAsync(signaturesDirectoryUri, image, cancel))).ConfigureAwait(false);
                    StringBuilder htmlBuilder = new StringBuilder();
                    using (StringWriter htmlWriter = new StringWriter(htmlBuilder))
                    {
                        htmlDoc.ToHtml(htmlWriter);
                    }

                    return htmlBuilder.ToString();
                }
            }
        }

        #endregion
    }
}
