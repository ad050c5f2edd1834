/*
 * Resolves the OpenID configuration for a mail domain; the authenticator uses it to find the
 * tenant and accepts a null result.
 */
using System.Threading;
using System.Threading.Tasks;


namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal interface IOpenIdConfigurationLoader
    {
        Task<OpenIdConfiguration> LoadOpenIdConfigurationAsync(string domain, CancellationToken cancel);

    }
}
