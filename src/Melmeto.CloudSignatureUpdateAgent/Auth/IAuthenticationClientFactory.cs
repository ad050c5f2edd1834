/*
 * Builds an identity-client public application from an AzureApplication.
 */
using Microsoft.Identity.Client;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal interface IAuthenticationClientFactory
    {
        IPublicClientApplication CreateAuthClient(AzureApplication application);
    }
}
