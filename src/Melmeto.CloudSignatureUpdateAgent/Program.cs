/*
 * Builds the agent's objects by hand and either runs one update pass or, with the cleanup switch,
 * undoes the agent's changes and exits. Main first passes the temp folder and a per-user data
 * directory to UserData.MigrateUserData, then creates the platform wrappers and one HttpClient
 * that the image resizer, OpenID loader, service locator and service client factory share. A
 * single OutlookRegistryEditor instance goes to the settings editor, the signature writer, the
 * updater and Cleanup, so all of them read and write the same registry state. The cleanup path
 * returns before any sign-in or download object is built, and the normal path blocks until
 * SignatureUpdateAgent.RunAsync ends and then returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using Melmeto.CloudSignatureUpdateAgent.Auth;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.FileSystem;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Office;
using Melmeto.CloudSignatureUpdateAgent.Properties;
using Melmeto.CloudSignatureUpdateAgent.Registry;
using Melmeto.CloudSignatureUpdateAgent.Time;
using Melmeto.CloudSignatureUpdateAgent.UI;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal static class Program
    {
        private const string EventSource = "Melmeto Cloud Signature Update Agent";

        /// <summary>
        /// Restores the signatures and the Outlook settings that the agent changed, as an uninstaller runs it.
        /// </summary>
        internal const string CleanupSwitch = "/cleanup";

        private static int Main(string[] args)
        {
            Settings settings = Settings.Default;
            // The folder is per user, under %LOCALAPPDATA%\Melmeto\CloudSignatureUpdateAgent, and
            // the token cache file path below is derived from it.
            string dataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Melmeto",
                "CloudSignatureUpdateAgent");
            // This runs on every start, cleanup runs included, and before the token cache path
            // inside dataDirectory is used.
            UserData.MigrateUserData(Path.GetTempPath(), dataDirectory);

            IEventLog log = new EventLogWrapper(EventSource);
            IFileSystem fileSystem = new FileSystemWrapper();
            ITimeProvider time = new TimeProvider();
            IUserInterface ui = new UserInterface();
            var httpClient = new HttpClient();

            var registryEditor = new OutlookRegistryEditor(new RegistryWrapper());
            var settingsEditor = new OutlookSettingsEditor(registryEditor, new WordApplicationFactory(), new OutlookProcess());
            var signatureWriter = new SignatureWriter(fileSystem, registryEditor, new HtmlImageResizer(httpClient));

            // The switch is matched case-insensitively anywhere in args, so "/CLEANUP" works as
            // well; any other arguments are ignored.
            if (args.Contains(CleanupSwitch, StringComparer.OrdinalIgnoreCase))
            {
                // Cleanup's 0 or 1 becomes the process exit code, and no authenticator, downloader
                // or updater is created on this path.
                return Cleanup(signatureWriter, settingsEditor, registryEditor, log);
            }

            // The authenticator and the downloader receive this same loader instance.
            var openIdLoader = new OpenIdConfigurationLoader(httpClient, settings.OpenIdConfigurationUri);
            var authenticator = new AzureActiveDirectoryAuthenticator(
                new AuthenticationContextFactory(new AuthenticationClientFactory(), log),
                openIdLoader,
                log,
                new ProtectedFileCache(fileSystem, UserData.GetTokenCacheFilePath(dataDirectory), log));
            // BackgroundSignin gets its interval as milliseconds, so an interval setting of
            // 00:30:00 becomes 1800000.
            var downloader = new SignatureDownloader(
                log,
                openIdLoader,
                new SignatureServiceLocator(
                    httpClient,
                    settings.GeoLocateUri,
                    settings.GeoLocateUriGermany,
                    new MemoryCache(nameof(SignatureServiceLocator))),
                CreateApplicationPicker(settings),
                ui,
                authenticator,
                new SignatureServiceClientFactory(httpClient, log),
                new MachineInfoProvider(),
                time,
                new SignatureDownloader.SilentAuthRetryStrategy(settings.SilentAuthRetryAttempts, settings.SilentAuthRetryDelay),
                new BackgroundSignin(
                    ui,
                    authenticator,
                    new TimerWrapper(),
                    settings.BackgroundSigninInterval.TotalMilliseconds,
                    settings.BackgroundSigninAttempts));
            var updater = new SignatureUpdater(log, registryEditor, downloader, signatureWriter, settingsEditor, ui);

            // GetAwaiter().GetResult() blocks Main until the run completes and rethrows a failure
            // as its original exception rather than as an AggregateException. A failure therefore
            // ends the process unhandled instead of returning 0.
            new SignatureUpdateAgent(updater, log, time).RunAsync(CancellationToken.None).GetAwaiter().GetResult();
            return 0;
        }

        /// <summary>
        /// The global application is always built. The German one is built only when
        /// AzureApplicationIdGermany parses as a Guid, and otherwise null is stored under "DE".
        /// That key is matched case-insensitively, so "de" also finds it. new Uri throws if a
        /// redirect URI setting is not an absolute URI, and the German redirect URI is parsed only
        /// when its id is valid.
        /// </summary>
        private static ApplicationPicker CreateApplicationPicker(Settings settings)
        {
            var globalApplication = new AzureApplication(
                settings.AzureApplicationId,
                new Uri(settings.AzureApplicationRedirectUri),
                settings.AzureApplicationAuthority);
            AzureApplication germanApplication = Guid.TryParse(settings.AzureApplicationIdGermany, out Guid germanId)
                ? new AzureApplication(
                    germanId,
                    new Uri(settings.AzureApplicationRedirectUriGermany),
                    settings.AzureApplicationAuthorityGermany)
                : null;
            return new ApplicationPicker(
                globalApplication,
                new Dictionary<string, AzureApplication>(StringComparer.OrdinalIgnoreCase) { ["DE"] = germanApplication });
        }

        /// <summary>
        /// Puts back the signatures folder from its backup, the default signatures that Outlook had
        /// and the roaming signatures setting that the updates saved.
        /// </summary>
        internal static int Cleanup(IBackup backup, IOutlookSettingsEditor settingsEditor, IOutlookRegistryEditor registryEditor, IEventLog log)
        {
            log.WriteEntry(EventId.CleanupStarted, LogLevel.Information, Resources.CleanupStarted);
            try
            {
                // The three steps run in this order and stop at the first exception, which is
                // logged and becomes exit code 1. Steps that already ran are not undone.
                backup.Restore();
                settingsEditor.Reset();

                // A null backup means nothing was saved, so the current value is left untouched.
                int? disableRoamingSignatures = registryEditor.DisableRoamingSignaturesBackup;
                if (disableRoamingSignatures.HasValue)
                {
                    // -1 saved that the value was absent
                    registryEditor.DisableRoamingSignatures = disableRoamingSignatures == -1 ? null : disableRoamingSignatures;
                    // Clearing the backup means a second cleanup run leaves
                    // DisableRoamingSignatures alone. For example, a backup of 0 writes 0 back,
                    // while a backup of -1 removes the value.
                    registryEditor.DisableRoamingSignaturesBackup = null;
                }
            }
            catch (Exception e)
            {
                log.WriteEntry(EventId.CleanupFailure, LogLevel.Error, e, Resources.CleanupFailure);
                return 1;
            }

            log.WriteEntry(EventId.CleanupCompleted, LogLevel.Information, Resources.CleanupCompleted);
            return 0;
        }
    }
}
