/*
 * Rewrites signature HTML so its images have explicit dimensions, resolving images against the
 * signatures directory.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal interface IHtmlImageResizer
    {
        Task<string> EnsureExplicitImageDimensionsAsync(string signaturesDirectory, string html, CancellationToken cancel);
    }
}
