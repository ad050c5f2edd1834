/*
 * Checks that a silent sign-in for a mailbox without a cached account of its own falls back to a
 * cached account of the same tenant. The authenticator gets an in-memory MSAL context with two
 * accounts: one in a random tenant and one in Agent.TenantId. It learns the mailbox domain's
 * tenant from the OpenID configuration that WithTenant routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Auth;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Microsoft.Identity.Client;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class AzureActiveDirectoryAuthenticatorTests
    {
        [Theory]
        [InlineData("jane@contoso.com")] // the tenant of the mailbox's domain is known from this account
        [InlineData("jane@contoso.onmicrosoft.com")] // the tenant comes from the domain's OpenID configuration
        public async Task AMailboxWithoutItsOwnSignInUsesAnAccountOfTheSameTenant(string account)
        {
            // Only the second account shares the tenant that WithTenant gives the domain, so
            // picking the first would yield the wrong token and fail the assertion.
            var context = new MsalContext(new Account("bob@fabrikam.com", Guid.NewGuid().ToString()), new Account(account, Agent.TenantId));
            var agent = new Agent().WithTenant("contoso.com");
            var authenticator = new AzureActiveDirectoryAuthenticator(
                context, new OpenIdConfigurationLoader(agent.Http.Client, Agent.OpenIdBase), agent.Log, new ProtectedFileCache(null, null, agent.Log)); // the cache only goes to MSAL

            // The mailbox address is not among the accounts, so the direct silent call throws
            // MsalUiRequiredException and the fallback must take over.
            IAuthenticationResult result = await authenticator.AuthenticateWithoutPromptAsync(Agent.Application, "shared@contoso.com", CancellationToken.None);

            Assert.Equal("token of " + account, result.AccessToken);
            Assert.Equal($"Signed in silently as {account} on behalf of shared@contoso.com.", agent.Log.Message(EventId.AcquiredSilentAuthTokenOnBehalf));
        }

        /// <summary>MSAL's cache: its accounts sign in silently, other addresses need the user.</summary>
        private sealed class MsalContext : IAuthenticationContextFactory, IAuthenticationContext
        {
            private readonly IAccount[] _accounts;

            public MsalContext(params IAccount[] accounts)
            {
                _accounts = accounts;
            }

            public Task<IAuthenticationContext> CreateAuthenticationContextAsync(AzureApplication application, ITokenStore tokenCache) =>
                Task.FromResult<IAuthenticationContext>(this);

            /// <summary>
            /// Matches usernames exactly and case-sensitively. On a miss the exception is thrown
            /// straight from the call rather than returned as a faulted task.
            /// </summary>
            public Task<IAuthenticationResult> AcquireTokenSilentAsync(string[] scopes, string sender, CancellationToken cancel) =>
                _accounts.Any(a => a.Username == sender)
                    ? Task.FromResult<IAuthenticationResult>(new Token("token of " + sender))
                    : throw new MsalUiRequiredException("user_null", "No account or login hint was passed.");

            public Task<IEnumerable<IAccount>> GetAccountsAsync() => Task.FromResult<IEnumerable<IAccount>>(_accounts);

            /// <summary>
            /// Prompting or removing throws, so the test fails unless the fallback stays silent.
            /// </summary>
            public Task<IAuthenticationResult> AcquireTokenInteractiveAsync(string[] scopes, string userHint) => throw new NotSupportedException();

            public Task RemoveAuthenticationAsync(IAccount account) => throw new NotSupportedException();
        }

        private sealed class Account : IAccount
        {
            public Account(string username, string tenantId)
            {
                Username = username;
                // The tenant id ends the identifier and is also given on its own, so either can
                // tie the account to a tenant.
                HomeAccountId = new AccountId(Guid.NewGuid() + "." + tenantId, Guid.NewGuid().ToString(), tenantId);
            }

            public string Username { get; }
            public string Environment => "login.microsoftonline.com";
            public AccountId HomeAccountId { get; }
        }
    }
}
