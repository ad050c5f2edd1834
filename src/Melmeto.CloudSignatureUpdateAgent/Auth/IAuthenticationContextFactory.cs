/*
 * Creates an authentication context for an application over the token store passed in.
 */
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal interface IAuthenticationContextFactory
    {
        Task<IAuthenticationContext> CreateAuthenticationContextAsync(AzureApplication application, ITokenStore tokenCache);
    }
}
