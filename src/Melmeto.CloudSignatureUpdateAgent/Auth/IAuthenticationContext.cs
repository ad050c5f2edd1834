/*
 * Wraps an identity-client application bound to a single token store. The authenticator calls
 * AcquireTokenSilentAsync first, and GetAccountsAsync only when silent acquisition needs
 * interaction.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal interface IAuthenticationContext
    {
        Task<IAuthenticationResult> AcquireTokenSilentAsync(string[] scopes, string sender, CancellationToken cancel);
        Task<IAuthenticationResult> AcquireTokenInteractiveAsync(string[] scopes, string userHint);
        Task RemoveAuthenticationAsync(IAccount account);
        Task<System.Collections.Generic.IEnumerable<IAccount>> GetAccountsAsync();
    }
}
