/*
 * Builds an MSAL public client for an Azure application, ties its user token cache to an
 * ITokenStore, and returns it wrapped as an IAuthenticationContext. The after-access hook saves
 * the serialized cache only when it changed, and the before-access hook reloads it from the store.
 * Both hooks are set before the migration step, because that step reads accounts and refreshes
 * tokens through the cache and then marks the store as MSAL.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;
    using Microsoft.Identity.Client;
    using Melmeto.CloudSignatureUpdateAgent.Logging;
    using LogLevel = Melmeto.CloudSignatureUpdateAgent.Logging.LogLevel;

    internal sealed class AuthenticationContextFactory : IAuthenticationContextFactory
    {
        private readonly IEventLog _log;

        private readonly IAuthenticationClientFactory _clientFactory;

        public AuthenticationContextFactory(IAuthenticationClientFactory clientFactory, IEventLog log)
        {
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public async Task<IAuthenticationContext> CreateAuthenticationContextAsync(
            AzureApplication application,
            ITokenStore tokenCache)
        {
            IPublicClientApplication authClient = _clientFactory.CreateAuthClient(application);

            authClient.UserTokenCache.SetAfterAccess(
                args =>
                {
                    if (args.HasStateChanged)
                    {
                        tokenCache.SaveCache(args.TokenCache.SerializeMsalV3());
                    }
                });
            authClient.UserTokenCache.SetBeforeAccess(
                args =>
                {
                    byte[] cache = tokenCache.LoadCache();
                    // An empty or missing store leaves the in-memory cache untouched, so a first
                    // run simply starts with no accounts.
                    if (cache == null || cache.Length == 0) return;

                    try
                    {
                        args.TokenCache.DeserializeMsalV3(cache, shouldClearExistingCache: false);
                    }
                    catch (MsalClientException e) when (e.ErrorCode == "json_parse_failed")
                    {
                        // Stored bytes that fail to parse as MSAL JSON are read as a legacy ADAL
                        // v3 cache; any other deserialization error propagates.
                        args.TokenCache.DeserializeAdalV3(cache);
                    }
                });

            await MigrateAdalTokensAsync(authClient, tokenCache).ConfigureAwait(false);

            return new AuthenticationContextWrapper(authClient);
        }

        [SuppressMessage("Reliability", "RELRE0006:Too wide catch", Justification = "No 'fix' possible, allow rethrow")]
        private async Task MigrateAdalTokensAsync(IPublicClientApplication app, ITokenStore tokenStore)
        {
            // Listing accounts goes through the user token cache and so fires the before-access
            // hook, which loads whatever the store holds before the IsMsal check.
            var accounts = await app.GetAccountsAsync().ConfigureAwait(false);
            if (tokenStore.IsMsal) return;
            
            // Each account gets a silent token request, so its tokens pass through MSAL and the
            // after-access hook saves them in MSAL form. A failure for one account is logged, and
            // the loop moves on to the next account.
            foreach (IAccount account in accounts)
            {
                try
                {
                    await app.AcquireTokenSilent(
                        AzureApplication.AzureAdScopes,
                        account)
                        .WithAuthority(
                            app.Authority,
                            validateAuthority: true)
                        .ExecuteAsync()
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.WriteEntry(
                        EventId.CacheUserMigrationFailure,
                        LogLevel.Error,
                        ex,
                        string.Format(Properties.Resources.CacheUserMigrationFailure, account.Username));
                }
            }

            // This is set even when some accounts failed, so later calls skip migration for this
            // store.
            tokenStore.IsMsal = true;
        }
    }
}
