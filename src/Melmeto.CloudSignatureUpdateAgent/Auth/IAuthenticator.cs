/*
 * Sign-in contract: silent acquisition that can be cancelled, interactive acquisition, and removal
 * of a signed-in account.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal interface IAuthenticator
    {
        Task<IAuthenticationResult> AuthenticateWithoutPromptAsync(AzureApplication application, string sender, CancellationToken cancel);
        Task<IAuthenticationResult> AuthenticateWithPromptAsync(AzureApplication application, string sender);
        Task RemoveAuthenticationAsync(AzureApplication application, IAuthenticationResult authResult);
    }
}
