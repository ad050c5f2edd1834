/*
 * Gets access tokens for an Azure application through the Microsoft identity client, first without
 * user interaction and, in a separate method, with an interactive prompt. Every public method
 * builds a new authentication context from the factory and hands it the same token store, so that
 * store is the only state the calls share. The silent path tries the sender address as the
 * account, and if that needs interaction it tries each cached account in the sender's tenant.
 * Outcomes are written to the event log before the result is returned or the exception rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Microsoft.Identity.Client;
using EventId = Melmeto.CloudSignatureUpdateAgent.Logging.EventId;
using LogLevel = Melmeto.CloudSignatureUpdateAgent.Logging.LogLevel;
using Resources = Melmeto.CloudSignatureUpdateAgent.Properties.Resources;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal sealed class AzureActiveDirectoryAuthenticator
        : IAuthenticator
    {
        private readonly IAuthenticationContextFactory _contextFactory;
        private readonly IOpenIdConfigurationLoader _oidcLoader;
        private readonly IEventLog _log;
        /// <summary>
        /// Passed to every context the factory creates, so all contexts built by this class read
        /// and write one store.
        /// </summary>
        private readonly ITokenStore _tokenCache;

        public AzureActiveDirectoryAuthenticator(
            IAuthenticationContextFactory contextFactory,
            IOpenIdConfigurationLoader oidcLoader,
            IEventLog log,
            ITokenStore tokenCache)
        {
            // Each dependency is required, so a null one fails at construction rather than at
            // first use.
            _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
            _oidcLoader = oidcLoader ?? throw new ArgumentNullException(nameof(oidcLoader));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _tokenCache = tokenCache ?? throw new ArgumentNullException(nameof(tokenCache));
        }

        /// <summary>
        /// Exceptions other than MsalUiRequiredException from the first silent attempt propagate
        /// unlogged; failures during the tenant fallback are logged as AutoAuthenticationFailure
        /// and then rethrown.
        /// </summary>
        public async Task<IAuthenticationResult> AuthenticateWithoutPromptAsync(
            AzureApplication application,
            string sender,
            CancellationToken cancel)
        {
            IAuthenticationContext authContext = await _contextFactory
                .CreateAuthenticationContextAsync(application, _tokenCache)
                .ConfigureAwait(false);
            try
            {
                // The first attempt uses the sender address itself as the account hint.
                IAuthenticationResult authResult = await authContext
                    .AcquireTokenSilentAsync(AzureApplication.AzureAdScopes, sender, cancel)
                    .ConfigureAwait(false);
                _log.WriteEntry(
                    EventId.AcquiredSilentAuthToken,
                    LogLevel.Information,
                    string.Format(Resources.AcquiredSilentAuthToken, sender));
                return authResult;
            }
            catch (MsalUiRequiredException)
            {
                // couldn't find the right account, maybe this login "on behalf" of another user?
                MailAddress profileAddress = MailAddressParser.ParseMailAddress(sender, _log);
                // Anything thrown from here on, including the bare rethrow below, is logged once
                // by the outer catch and then rethrown to the caller.
                try
                {
                    IEnumerable<IAccount> accounts = await GetAccountsOnSameTenantAsync(authContext, profileAddress.Host, cancel).ConfigureAwait(false);
                    foreach (var account in accounts)
                    {
                        try
                        {
                            // A UI-required failure for one account moves on to the next account;
                            // any other exception ends the loop and goes to the logging catch.
                            var authResult = await authContext
                                .AcquireTokenSilentAsync(AzureApplication.AzureAdScopes, account.Username, cancel)
                                .ConfigureAwait(false);
                            _log.WriteEntry(
                                EventId.AcquiredSilentAuthTokenOnBehalf,
                                LogLevel.Information,
                                string.Format(
                                    Resources.AcquiredSilentAuthTokenOnBehalf,
                                    account.Username,
                                    sender));
                            return authResult;
                        }
                        catch (MsalUiRequiredException)
                        {
                            // try next account
                        }
                    }
                    // Reached when there are no candidate accounts or each one needed interaction;
                    // the bare throw rethrows the MsalUiRequiredException from the sender's own
                    // attempt, not one raised for an account.
                    throw;
                }
                catch (Exception exAad)
                {
                    _log.WriteEntry(
                        EventId.AutoAuthenticationFailure,
                        LogLevel.Information,
                        exAad,
                        string.Format(Resources.AutoAuthenticationFailure, sender));
                    throw;
                }
            }
        }

        /// <summary>
        /// Finds the tenant of domain and returns the cached accounts in that tenant, or an empty
        /// sequence when no tenant can be found.
        /// </summary>
        private async Task<IEnumerable<IAccount>> GetAccountsOnSameTenantAsync(IAuthenticationContext context, string domain, CancellationToken cancel)
        {
            // Materialized once because the list is searched for the tenant and then filtered for
            // the result.
            var allAccounts = (await context.GetAccountsAsync().ConfigureAwait(false)).ToList();
            // finding the correct tenant
            string tenantId = allAccounts
                .Where(a => MailAddressParser.TryParseMailAddress(a.Username, _log, out var addr) && string.Equals(domain, addr.Host, StringComparison.InvariantCultureIgnoreCase))
                .Select(a => a.HomeAccountId?.TenantId)
                .FirstOrDefault();

            // The OpenID configuration for the domain is fetched only when no cached username is
            // on the domain, or when the first such account has no tenant id; a null configuration
            // leaves tenantId null.
            if (tenantId is null)
            {
                var oidcConfig = await _oidcLoader.LoadOpenIdConfigurationAsync(domain, cancel).ConfigureAwait(false);
                tenantId = oidcConfig?.TenantId.ToString(); 
            }

            // The tenant comparison ignores case, and the filter is deferred over the list already
            // loaded, so it makes no further call to the context.
            return string.IsNullOrEmpty(tenantId) 
                ? Enumerable.Empty<IAccount>() 
                : allAccounts.Where(a => string.Equals(tenantId, a.HomeAccountId?.TenantId, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Takes no cancellation token, so the prompt cannot be cancelled through this method.
        /// </summary>
        public async Task<IAuthenticationResult> AuthenticateWithPromptAsync(
            AzureApplication application,
            string sender)
        {
            try
            {
                // Context creation sits inside the try, so a factory failure is also logged as
                // AuthenticationFailure.
                IAuthenticationContext authContext = await _contextFactory.CreateAuthenticationContextAsync(
                    application,
                    _tokenCache).ConfigureAwait(false);

                IAuthenticationResult authResult = await authContext
                    .AcquireTokenInteractiveAsync(AzureApplication.AzureAdScopes, sender)
                    .ConfigureAwait(false);

                // Logs the username and tenant taken from the result, not the sender hint.
                _log.WriteEntry(
                    EventId.AuthenticationSuccess, 
                    LogLevel.Information,
                    string.Format(
                        Resources.AuthenticationSuccess,
                        authResult.UserInfo.Username,
                        authResult.TenantId));

                return authResult;
            }
            catch (Exception ex)
            {
                // Failures are logged at Information level and rethrown unchanged.
                _log.WriteEntry(
                    EventId.AuthenticationFailure, 
                    LogLevel.Information,
                    ex,
                    string.Format(Resources.AuthenticationFailure, sender));
                throw;
            }
        }

        /// <summary>
        /// Removes the account in authResult.UserInfo through a new context over the same token
        /// store; authResult must not be null.
        /// </summary>
        public async Task RemoveAuthenticationAsync(
            AzureApplication application,
            IAuthenticationResult authResult)
        {
            IAuthenticationContext authContext = await _contextFactory
                .CreateAuthenticationContextAsync(application, _tokenCache)
                .ConfigureAwait(false);

            await authContext
                .RemoveAuthenticationAsync(authResult.UserInfo)
                .ConfigureAwait(false);
        }
    }
}
