/*
 * Token, tenant and account returned by a successful sign-in.
 */
using Microsoft.Identity.Client;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal interface IAuthenticationResult
    {
        string AccessToken { get; }
        string TenantId { get; }
        IAccount UserInfo { get; }
    }
}
