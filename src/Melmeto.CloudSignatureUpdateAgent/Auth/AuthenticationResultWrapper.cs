/*
 * Exposes the tenant id, access token and account of an MSAL AuthenticationResult through
 * IAuthenticationResult, reading each one from the wrapped result on demand.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    using Microsoft.Identity.Client;

    internal sealed class AuthenticationResultWrapper : IAuthenticationResult
    {
        private readonly AuthenticationResult _result;

        public AuthenticationResultWrapper(AuthenticationResult result)
        {
            _result = result;
        }

        public string TenantId => _result.TenantId;

        public string AccessToken => _result.AccessToken;

        public IAccount UserInfo => _result.Account;
    }
}
