/*
 * Builds an MSAL public client from an AzureApplication's id, redirect URI and common authority,
 * rejecting a null application, and sends MSAL's log output to Trace as "level: message" lines.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Identity.Client;

    internal sealed class AuthenticationClientFactory : IAuthenticationClientFactory
    {
        public IPublicClientApplication CreateAuthClient(AzureApplication application)
        {
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }
            
            return PublicClientApplicationBuilder.Create(application.Id.ToString())
                .WithRedirectUri(application.RedirectUri.ToString())
                .WithAuthority(application.CommonAuthority)
                .WithLogging((level, message, containsPii) => Trace.WriteLine($"{level}: {message}"))
                .Build();
        }
    }
}
