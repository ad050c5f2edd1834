/*
 * Lets tests script Azure AD sign-in per sender through two delegates, and records which tokens
 * were removed. Token is the minimal result those delegates hand back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Auth;
using Microsoft.Identity.Client;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    /// <summary>Azure AD's sign-in, which needs a network: silent and prompted tokens by sender, removals kept.</summary>
    internal sealed class FakeAuthenticator : IAuthenticator
    {
        /// <summary>
        /// A null result stands for a failed sign-in. It stays that way until a test sets its own
        /// delegate.
        /// </summary>
        public Func<string, IAuthenticationResult> Silent { get; set; } = _ => null;
        public Func<string, IAuthenticationResult> Prompt { get; set; } = _ => null;
        public List<string> Removed { get; } = new List<string>();

        public Task<IAuthenticationResult> AuthenticateWithoutPromptAsync(AzureApplication application, string sender, CancellationToken cancel) =>
            Task.FromResult(Silent(sender));

        public Task<IAuthenticationResult> AuthenticateWithPromptAsync(AzureApplication application, string sender) =>
            Task.FromResult(Prompt(sender));

        public Task RemoveAuthenticationAsync(AzureApplication application, IAuthenticationResult authResult)
        {
            // Kept by access token, so tests compare against the strings they gave Token.
            Removed.Add(authResult.AccessToken);
            return Task.CompletedTask;
        }
    }

    internal sealed class Token : IAuthenticationResult
    {
        public Token(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }
        /// <summary>
        /// TenantId and UserInfo are always null, so code that needs them gets nothing from this
        /// double.
        /// </summary>
        public string TenantId => null;
        public IAccount UserInfo => null;
    }
}
