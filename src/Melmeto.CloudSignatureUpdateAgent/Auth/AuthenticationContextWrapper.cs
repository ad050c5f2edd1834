/*
 * Adapts an MSAL public client to IAuthenticationContext, forwarding token, account and removal
 * calls and wrapping each token result in AuthenticationResultWrapper. Silent and interactive
 * requests both use the client's own authority with authority validation on.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Identity.Client;
    using System.Threading;
    using System.Threading.Tasks;

    internal sealed class AuthenticationContextWrapper : IAuthenticationContext
    {
        private readonly IPublicClientApplication _context;

        public AuthenticationContextWrapper(IPublicClientApplication context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// The sender is passed as MSAL's login hint, so the silent lookup picks the cached account
        /// with that name. Any MSAL exception, such as when user interaction is needed, propagates
        /// to the caller.
        /// </summary>
        public async Task<IAuthenticationResult> AcquireTokenSilentAsync(string[] scopes, string sender, CancellationToken cancel)
        {
            return new AuthenticationResultWrapper(
                await _context.AcquireTokenSilent(scopes, sender)
                .WithAuthority(
                    _context.Authority,
                    validateAuthority: true)
                .ExecuteAsync(cancel)
                .ConfigureAwait(false));
        }

        /// <summary>
        /// Prompts the user, first with userHint filled in. Only a client error with code
        /// authentication_ui_failed leads to a second prompt without the hint; other errors, and
        /// any error from the retry, reach the caller.
        /// </summary>
        public async Task<IAuthenticationResult> AcquireTokenInteractiveAsync(
            string[] scopes,
            string userHint)
        {
            try
            {
                var authResult = await _context.AcquireTokenInteractive(
                                                   scopes)
                                               .WithLoginHint(userHint)
                                               .WithAuthority(
                                                   _context.Authority,
                                                   validateAuthority: true)
                                               .ExecuteAsync()
                                               .ConfigureAwait(false);
                
                return new AuthenticationResultWrapper(authResult);
            }
            catch (MsalClientException ce) when (ce.ErrorCode == "authentication_ui_failed")
            {
                //If the sign-in fails with the user hint, retry with no hint.
                var authResult = await _context.AcquireTokenInteractive(
                                                   scopes)
                                               .WithAuthority(
                                                   _context.Authority,
                                                   validateAuthority: true)
                                               .ExecuteAsync()
                                               .ConfigureAwait(false);
                
                return new AuthenticationResultWrapper(authResult);
            }
        }

        /// <summary>
        /// When the client came from AuthenticationContextFactory, the removal goes through its
        /// after-access hook, so the changed cache is also saved to the token store.
        /// </summary>
        public Task RemoveAuthenticationAsync(IAccount account)
        {
            return _context.RemoveAsync(account);
        }

        public Task<IEnumerable<IAccount>> GetAccountsAsync()
        {
            return _context.GetAccountsAsync();
        }
    }
}
