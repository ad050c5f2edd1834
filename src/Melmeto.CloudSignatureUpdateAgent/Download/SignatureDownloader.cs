/*
 * Downloads signature sets for each profile address in turn and records the outcome both on the
 * address and in the stats. For each address it reads the tenant region from the domain's OpenID
 * configuration and then locates the signature service endpoint. It then works through a ladder of
 * sign-in steps: silent auth, a sign-in window with a background sign-in running alongside it,
 * silent auth again, and finally an interactive prompt. Each step that gets a token calls the
 * service through DownloadWithRetriesAsync, and a Forbidden answer drops that token and moves on
 * to the next step. Separate retry strategies govern silent auth, prompted auth and downloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Auth;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Properties;
using Melmeto.CloudSignatureUpdateAgent.Time;
using Melmeto.CloudSignatureUpdateAgent.UI;
using Microsoft.Identity.Client;
using LogLevel = Melmeto.CloudSignatureUpdateAgent.Logging.LogLevel;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal sealed class SignatureDownloader : ISignatureDownloader
    {
        private readonly IApplicationPicker _applicationPicker;
        private readonly IAuthenticator _authenticator;
        private readonly ISignatureServiceClientFactory _clientFactory;
        private readonly IEventLog _log;
        private readonly IMachineInfoProvider _machineInfoProvider;
        private readonly IOpenIdConfigurationLoader _openIdLoader;
        private readonly ISignatureServiceLocator _signatureServiceLocator;
        /// <summary>
        /// Injected from outside, unlike the download and prompted-auth strategies, which are
        /// created on each call from the nested classes below.
        /// </summary>
        private readonly IRetryStrategy _silentAuthRetryStrategy;
        private readonly ITimeProvider _time;
        private readonly IUserInterface _ui;
        /// <summary>
        /// Runs alongside the sign-in window; after Stop, its AuthenticationResult holds any token
        /// it obtained, or null.
        /// </summary>
        private readonly IBackgroundSignin _backgroundSignin;

        public SignatureDownloader(IEventLog log,
                                   IOpenIdConfigurationLoader openIdLoader,
                                   ISignatureServiceLocator signatureServiceLocator,
                                   IApplicationPicker applicationPicker,
                                   IUserInterface ui,
                                   IAuthenticator authenticator,
                                   ISignatureServiceClientFactory clientFactory,
                                   IMachineInfoProvider machineInfoProvider,
                                   ITimeProvider time,
                                   IRetryStrategy silentAuthRetryStrategy,
                                   IBackgroundSignin backgroundSignin)
        {
            _log = log;
            _openIdLoader = openIdLoader;
            _signatureServiceLocator = signatureServiceLocator;
            _applicationPicker = applicationPicker;
            _ui = ui;
            _authenticator = authenticator;
            _clientFactory = clientFactory;
            _machineInfoProvider = machineInfoProvider;
            _time = time;
            _silentAuthRetryStrategy = silentAuthRetryStrategy;
            _backgroundSignin = backgroundSignin;
        }

        /// <summary>
        /// Processes addresses one after another, awaiting each before starting the next. It
        /// returns the same ProfileAddress instances in input order with Status set, while Settings
        /// and Signatures are filled only by the download path.
        /// </summary>
        public async Task<IReadOnlyCollection<ProfileAddress>> GetSignaturesAsync(
            IEnumerable<ProfileAddress> addresses,
            IStats stats,
            CancellationToken cancel)
        {
            var results = new List<ProfileAddress>();

            foreach (var address in addresses)
            {
                // Starts as Error so that an exception thrown anywhere in the per-address call
                // leaves Error as the recorded status.
                var status = AddressStatus.Error;

                try
                {
                    Trace.TraceInformation("Downloading signatures for {0}", address.Address);

                    status = await GetSignaturesAsync(address, cancel).ConfigureAwait(false);

                    switch (status)
                    {
                        case AddressStatus.DownloadedFromServer:
                            Trace.TraceInformation("Downloading signatures for {0} succeeded, with {1} signatures downloaded.",
                                address.Address,
                                address.Signatures.Count);

                            // The count comes from the Signatures that CreateResult copied onto
                            // the address from the service response.
                            stats.SetDownloadedCount(address.Address, address.Signatures.Count);
                            break;

                        case AddressStatus.Skipped:
                            Trace.TraceInformation("Downloading signatures for {0} was skipped.",
                                address.Address);
                            break;
                        case AddressStatus.Postponed:
                            Trace.TraceInformation("Downloading signatures for {0} was postponed.",
                                address.Address);
                            break;

                        default:
                            Trace.TraceInformation("Downloading signatures for {0} completed with status {1}.",
                                address.Address,
                                status);
                            break;
                    }
                }
                catch (Exception exception)
                {
                    // Any exception, cancellation included, is logged and stored in stats for this
                    // address only, and the loop then continues with the next address.
                    Trace.TraceError("Downloading signatures for {0} failed. {1}",
                        address.Address,
                        exception);
                    stats.SetError(address.Address, exception);
                }

                // Runs after both success and failure, so every address ends up with a status in
                // stats and on the object.
                stats.SetStatus(address.Address, status);
                address.Status = status;

                results.Add(address);
            }

            return results;
        }

        /// <summary>
        /// Copies the response's Settings and Signatures onto the address. When the response is
        /// null, as with Postponed or UnknownAddress, both are set to null, replacing any earlier
        /// values.
        /// </summary>
        private static AddressStatus CreateResult(ProfileAddress address,
                                                  Tuple<AddressStatus, SignatureResponse> downloadResult)
        {
            var status = downloadResult.Item1;
            SignatureResponse response = downloadResult.Item2;

            address.Settings = response?.Settings;
            address.Signatures = response?.Signatures;

            return status;
        }

        /// <summary>
        /// Returns true if the exception indicates that the network is not available.
        /// </summary>
        private static bool IsNetworkUnavailable(Exception ex)
        {
            // Counts every HttpRequestException as a network failure except one whose inner
            // WebException carries a 401 response. An inner WebException with no response returns
            // true, while a 401 returns false so the caller treats it as a sign-in problem.
            if (ex is HttpRequestException)
            {
                var webException = ex.InnerException as WebException;
                var response = webException?.Response as HttpWebResponse;

                if (response?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Trace.WriteLine("HttpRequestException is Unauthorized. Will prompt for manual sign-in.");
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else {
                return false;
            }
        }

        private async Task<Tuple<AddressStatus, SignatureResponse>> AuthAndDownloadWithRetriesAsync(
            ISignatureServiceClient client,
            SignatureRequest request,
            AzureApplication azureApplication,
            CancellationToken cancel)
        {
            // The outer handler shows the check-network message box only while this flag is still
            // false.
            bool authPromptShown = false;

            try
            {
                // AuthRetryStrategy asks for another round only on Forbidden, with zero delay.
                // Such an exception comes out of DownloadWithRetriesAsync after the token was
                // removed, so the next round prompts the user again.
                return await new RetryPolicy(new AuthRetryStrategy(), _time).RetryAsync(
                    async () =>
                    {
                        IAuthenticationResult result;

                        try
                        {
                            Trace.TraceInformation("Prompting for auth for {0}.", request.Sender);

                            result = await AuthWithPromptAsync(request.Sender, azureApplication)
                                .ConfigureAwait(false);

                            authPromptShown = true;
                        }
                        catch (Exception exc) when (!IsNetworkUnavailable(exc))
                        {
                            authPromptShown = true;
                            throw;
                        }

                        // A null result means the user cancelled or closed the prompt, so
                        // Postponed is returned without contacting the service.
                        if (result == null)
                        {
                            return Tuple.Create(AddressStatus.Postponed,
                                (SignatureResponse) null);
                        }

                        Trace.TraceInformation("Prompted auth succeeded for {0}.",
                            request.Sender);

                        return await DownloadWithRetriesAsync(client, request, result, azureApplication, cancel)
                            .ConfigureAwait(false);
                    },
                    (exception, delay, attempt) =>
                    {
                        // The trace gets the whole exception text, while the event log entry gets
                        // only exception.Message.
                        Trace.TraceWarning(
                            string.Format(
                                Resources.GetSignaturesAuthRetrying,
                                request.Sender,
                                attempt,
                                delay,
                                exception));

                        var message = string.Format(
                            Resources.GetSignaturesAuthRetrying,
                            request.Sender,
                            attempt,
                            delay,
                            exception.Message);

                        _log.WriteEntry(
                            EventId.GetSignaturesAuthRetrying,
                            LogLevel.Information,
                            message);
                    },
                    cancel).ConfigureAwait(false);
            }
            catch (Exception exception) when (!authPromptShown)
            {
                // Reached only when the failure happened before a prompt counted as shown. The
                // message is displayed and the exception still propagates to the caller.
                _ui.ShowMessageBox(
                    string.Format(
                        Properties.UI.UnableToSignInCheckNetwork,
                        exception.Message.Trim()));

                throw;
            }
        }

        /// <summary>
        /// Returns TenantRegionScope from the domain's OpenID configuration, or null when the
        /// configuration can't be loaded or reports an error. The caller treats null or empty as an
        /// address to skip.
        /// </summary>
        private async Task<string> GetRegionAsync(
            string domain,
            CancellationToken cancel)
        {
            var openIdConfig = await _openIdLoader
                .LoadOpenIdConfigurationAsync(domain, cancel)
                .ConfigureAwait(false);

            if (openIdConfig == null)
            {
                // An empty string fills the detail slot of the message, because a null
                // configuration offers no error text.
                _log.WriteEntry(EventId.UnableToLoadOpenIdConfiguration,
                    LogLevel.Information,
                    string.Format(
                        Resources.UnableToLoadOpenIdConfiguration,
                        domain,
                        string.Empty));

                return null;
            }

            // Some domains, such as the xbox.com test domain, open ID domains return an error.
            // https://outlook.office365.com/owa/xbox.com/.well-known/openid-configuration
            if (openIdConfig.IsError)
            {
                _log.WriteEntry(EventId.UnableToLoadOpenIdConfiguration,
                    LogLevel.Information,
                    string.Format(
                        Resources.UnableToLoadOpenIdConfiguration,
                        domain,
                        openIdConfig.Error));

                return null;
            }

            return openIdConfig.TenantRegionScope;
        }

        /// <summary>
        /// The steps run in a fixed order and stop at the first one that yields a status other than
        /// Forbidden. Skipped is returned early, before any sign-in, when no region or no service
        /// endpoint is found.
        /// </summary>
        private async Task<AddressStatus> GetSignaturesAsync(ProfileAddress profileAddress, 
            CancellationToken cancel)
        {
            var address = profileAddress.Address;
            var sender = address.Address;
            // Both the region lookup and the service location use this domain, while sender
            // identifies the account for every token request.
            var domain = address.Host;

            var region = await GetRegionAsync(domain, cancel)
                .ConfigureAwait(false);

            // A null or empty region means no tenancy was found, so the address is skipped without
            // any sign-in attempt.
            if(string.IsNullOrEmpty(region))
            {
                Trace.TraceInformation(
                    "Skipping signature download for {0} because no Office365 tenancy was found for the account.", 
                    address);

                return AddressStatus.Skipped;
            }

            var location = await GetSignatureServiceLocationAsync(
                domain, 
                region, 
                cancel).ConfigureAwait(false);

            if (string.IsNullOrEmpty(location))
            {
                Trace.TraceInformation(
                    "Skipping signature download for {0} because no signature service was found for the account.", 
                    address);

                return AddressStatus.Skipped;
            }

            // The client, application and request are built once here and reused by every sign-in
            // step below.
            var serviceClient = _clientFactory.CreateSignatureServiceClient(location);

            // The application depends on the region, and the same instance is used for every token
            // request and removal below.
            var azureApplication = _applicationPicker.GetApplication(region);

            // The context dictionary starts empty; ClientTypes is filled in by the
            // SignatureRequest constructor.
            var request = new SignatureRequest(
                address.Address,
                _machineInfoProvider.GetMachineInfo(),
                new Dictionary<string, string>());

            // Try to authenticate silently first - this will succeed if the user has already consented
            // to the application being used to send mail and read user configuration.
            var silentAuthentication = await AuthWithoutPromptAsync(sender, azureApplication, cancel)
                .ConfigureAwait(false);

            if (silentAuthentication != null)
            {
                Trace.TraceInformation("Silent auth succeeded for {0}.",
                    address);

                var silentResult = await FetchSignaturesAsync(
                    profileAddress, serviceClient, request, silentAuthentication, 
                    azureApplication, cancel)
                    .ConfigureAwait(false);

                // Forbidden means the token was rejected and removed, so falling through sends the
                // user to the sign-in window. Any other status, UnknownAddress included, ends the
                // ladder here.
                if (silentResult != AddressStatus.Forbidden)
                {
                    return silentResult;
                }
            }

            // If silent authentication fails, prompt the user to consent to the application.
            Trace.TraceInformation("Silent auth failed for {0}. The user must be prompted.",
                address);

            bool loginCompleted;

            try
            {
                // The background sign-in starts before the window opens, since ShowSignInWindow
                // returns only with the user's answer. The finally block stops it even when the
                // window throws.
                _backgroundSignin.Start(azureApplication, sender);

                loginCompleted = _ui.ShowSignInWindow(sender);
            }
            finally
            {
                _backgroundSignin.Stop();
            }

            // If the login completed in the background, try to fetch signatures using the same authentication result.
            if (_backgroundSignin.AuthenticationResult != null)
            {
                // This check runs before loginCompleted is looked at, so a token obtained in the
                // background is used even when the user dismissed the window.
                var backgroundResult = await FetchSignaturesAsync(
                    profileAddress,
                    serviceClient,
                    request,
                    _backgroundSignin.AuthenticationResult,
                    azureApplication,
                    cancel)
                    .ConfigureAwait(false);

                if (backgroundResult != AddressStatus.Forbidden)
                {
                    return backgroundResult;
                }
            }

            // Without a usable background token, a dismissed window postpones the address with no
            // further prompts.
            if (!loginCompleted)
            {
                Trace.TraceInformation("Prompted auth failed for {0}. The user postponed.",
                    address);

                LogPostponed(sender);

                return AddressStatus.Postponed;
            }

            // Try silent authentication again. Because the user has just signed in, it is likely
            // that they have consented to the application and will therefore have an access token.
            var authentication = await AuthWithoutPromptAsync(sender, azureApplication, cancel)
                .ConfigureAwait(false);

            // A Forbidden result here also falls through to the interactive prompt below.
            if (authentication != null)
            {
                Trace.TraceInformation("Silent auth succeeded for {0} following sign-in click.",
                    address);

                var silentResult = await FetchSignaturesAsync(
                    profileAddress, serviceClient, request, authentication,
                    azureApplication, cancel)
                    .ConfigureAwait(false);

                if (silentResult != AddressStatus.Forbidden)
                {
                    return silentResult;
                }
            }

            Trace.TraceInformation("Silent auth failed for {0} following sign-in click. The user must be prompted.",
                address);

            // Otherwise, if no authentication result is available, prompt the user for an access token.
            var downloadResult = await AuthAndDownloadWithRetriesAsync(
                serviceClient,
                request,
                azureApplication,
                cancel)
                .ConfigureAwait(false);

            // Postponed comes back from AuthAndDownloadWithRetriesAsync when the prompt returned
            // null.
            if (downloadResult.Item1 == AddressStatus.Postponed)
            {
                Trace.TraceInformation("Prompted auth failed for {0}. The user postponed by closing the login prompt.",
                    address);

                LogPostponed(sender);

                return AddressStatus.Postponed;
            }

            // The signed-in window is shown for every other status from the prompted path,
            // UnknownAddress included, before the response is copied onto the address.
            _ui.ShowSignedInWindow();

            return CreateResult(profileAddress, downloadResult);
        }

        /// <summary>
        /// Downloads with the given token and copies the response onto the address. A Forbidden
        /// that escapes the download retries becomes the Forbidden status so the caller can try its
        /// next sign-in step; in that case the address's Settings and Signatures are left
        /// untouched.
        /// </summary>
        private async Task<AddressStatus> FetchSignaturesAsync(ProfileAddress profileAddress,
            ISignatureServiceClient serviceClient,
            SignatureRequest request,
            IAuthenticationResult authResult,
            AzureApplication application,
            CancellationToken cancel)
        {
            try
            {
                var result = await DownloadWithRetriesAsync(serviceClient, request, authResult, application, cancel)
                    .ConfigureAwait(false);

                return CreateResult(profileAddress, result);
            }
            catch (HttpStatusCodeException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
            {
                // DownloadWithRetriesAsync has already asked for this removal before rethrowing,
                // and it is requested again here before Forbidden is returned.
                await _authenticator.RemoveAuthenticationAsync(application, authResult)
                    .ConfigureAwait(false);

                return AddressStatus.Forbidden;
            }
        }

        /// <summary>
        /// Returns the located endpoint, or logs and returns null when the locator gives no
        /// location or an empty endpoint. The caller then skips the address.
        /// </summary>
        private async Task<string> GetSignatureServiceLocationAsync(
            string domain,
            string region,
            CancellationToken cancel)
        {
            var location = await _signatureServiceLocator
                .GetSignatureServiceLocationAsync(domain, region, cancel)
                .ConfigureAwait(false);

            // A null location and a null or empty endpoint are handled the same way.
            var endpoint = location?.Endpoint;

            if (!string.IsNullOrEmpty(endpoint))
            {
                return endpoint;
            }

            _log.WriteEntry(EventId.UnableToLocateSignatureService,
                LogLevel.Information,
                string.Format(
                    Resources.UnableToLocateSignatureService,
                    domain));

            return null;
        }

        private Task<IAuthenticationResult> AuthWithoutPromptAsync(
            string sender,
            AzureApplication azureApp,
            CancellationToken cancel)
        {
            // Returns a token from a silent attempt, or null. The injected strategy sees only the
            // exceptions rethrown by the first filter below.
            return new RetryPolicy(_silentAuthRetryStrategy, _time)
                .RetryAsync(
                    async () =>
                    {
                        try
                        {
                            // Any exception outside the first filter becomes null, which callers
                            // read as a failed silent sign-in and answer by moving to the sign-in
                            // window.
                            return await _authenticator.AuthenticateWithoutPromptAsync(
                                azureApp, sender, cancel)
                                .ConfigureAwait(false);
                        }
                        catch (Exception exc) when (IsNetworkUnavailable(exc) || exc is MsalClientException ||
                                                    exc is OperationCanceledException)
                        {
                            // Don't retry if the error indicates that the network is unavailable.
                            // Client errors go to the retry strategy; cancellation ends the sign-in.
                            throw;
                        }
                        catch
                        {
                            // Silent authentication fails for *many* reasons. Return null instead.
                            return null;
                        }
                    },
                    (exception, delay, attempt) =>
                    {
                        // Trace receives the format string and its arguments directly, with the
                        // full exception object as the last argument.
                        Trace.TraceInformation(Resources.GetSignaturesSilentAuthRetrying,
                            sender, attempt, delay, exception);
                    },
                    cancel);
        }

        /// <summary>
        /// Maps the two known ways a user abandons the prompt to null, which the caller turns into
        /// Postponed, and every other exception propagates. No cancellation token is passed, so
        /// cancel does not end the prompt.
        /// </summary>
        private async Task<IAuthenticationResult> AuthWithPromptAsync(string sender,
                                                                      AzureApplication azureApp)
        {
            try
            {
                return await _authenticator.AuthenticateWithPromptAsync(
                        azureApp,
                        sender)
                    .ConfigureAwait(false);
            }
            catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
            {
                // authentication_canceled is the MSAL error code raised when the user cancels the
                // interactive sign-in.
                return null;
            }
            catch (MsalServiceException ex) when (ex.ErrorCode == "access_denied" &&
                                                  ex.Message == "Unknown error")
            {
                // WinForms will cancel the operation without any expected exception if the
                // user closes the browser window.
                return null;
            }
        }

        /// <summary>
        /// Downloads signatures, with downtime and auth error retrying.
        /// </summary>
        private Task<Tuple<AddressStatus, SignatureResponse>> DownloadWithRetriesAsync(
            ISignatureServiceClient client,
            SignatureRequest request,
            IAuthenticationResult authResult,
            AzureApplication application,
            CancellationToken cancel)
        {
            // The download strategy is created anew on each call. NotFound is returned as
            // UnknownAddress rather than thrown, so it is never retried.
            return new RetryPolicy(new DownloadRetryStrategy(_time), _time).RetryAsync(
                async () =>
                {
                    try
                    {
                        Trace.TraceInformation("Downloading signatures for {0}.",
                            request.Sender);

                        // The access token is read from the authentication result on each attempt
                        // and sent with the request.
                        var result = await client.GetSignaturesAsync(
                            request,
                            authResult.AccessToken,
                            cancel)
                            .ConfigureAwait(false);

                        return Tuple.Create(AddressStatus.DownloadedFromServer, result);
                    }
                    catch (HttpStatusCodeException exception)
                        when (exception.StatusCode == HttpStatusCode.NotFound)
                    {
                        Trace.TraceInformation("Downloading signatures failed for {0}. The signature service could not find the tenant.",
                            request.Sender);

                        _log.WriteEntry(EventId.SignaturesNotFound,
                            LogLevel.Information,
                            exception,
                            string.Format(
                                Resources.SignaturesNotFound, 
                                request.Sender));

                        // This null response makes CreateResult clear the address's Settings and
                        // Signatures.
                        return Tuple.Create(AddressStatus.UnknownAddress,
                            (SignatureResponse) null);
                    }
                    catch (HttpStatusCodeException exception) 
                        when (exception.StatusCode == HttpStatusCode.Forbidden)
                    {
                        Trace.TraceInformation("Downloading signatures failed for {0}. The authentication token provided was not for the correct tenant.",
                            request.Sender);

                        // The token is removed before rethrowing. DownloadRetryStrategy refuses to
                        // retry Forbidden, which leaves it to the caller's Forbidden handling.
                        await _authenticator.RemoveAuthenticationAsync(application, authResult)
                            .ConfigureAwait(false);

                        throw;
                    }
                },
                (exception, delay, attempt) =>
                {
                    // As with the auth retries, the trace gets the full exception and the event
                    // log only its message.
                    Trace.TraceWarning(
                        Resources.GetSignaturesDownloadRetrying,
                        request.Sender,
                        attempt,
                        delay,
                        exception);

                    var message = string.Format(
                        Resources.GetSignaturesDownloadRetrying,
                        request.Sender,
                        attempt,
                        delay,
                        exception.Message);

                    _log.WriteEntry(EventId.GetSignaturesDownloadRetrying,
                        LogLevel.Information,
                        message);
                },
                cancel);
        }

        private void LogPostponed(string sender)
        {
            // Shared by both postpone paths in GetSignaturesAsync, so they write the same event.
            _log.WriteEntry(EventId.SignatureUpdatePostponed,
                LogLevel.Information,
                string.Format(Resources.SignatureUpdatePostponed, 
                sender));
        }

        /// <summary>
        /// Asks for a retry with zero delay on a Forbidden HttpStatusCodeException and declines
        /// anything else; the attempt number is not consulted.
        /// </summary>
        private sealed class AuthRetryStrategy : IRetryStrategy
        {
            public bool TryGetRetryDelay(int attempt, Exception exception, out TimeSpan delay)
            {
                var forbiddenException = exception as HttpStatusCodeException;

                if (forbiddenException?.StatusCode == HttpStatusCode.Forbidden)
                {
                    delay = TimeSpan.Zero;
                    return true;
                }

                delay = default(TimeSpan);
                return false;
            }
        }

        /// <summary>
        /// Checks a download failure against fixed rules in order: the attempt cap, Forbidden, a
        /// service-unavailable Retry-After, other 4xx codes, then transport errors and timeouts
        /// with a 10-minute delay.
        /// </summary>
        private sealed class DownloadRetryStrategy : IRetryStrategy
        {
            private const int MaxRetries = 3;
            private static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMinutes(10);
            private readonly ITimeProvider _time;

            public DownloadRetryStrategy(ITimeProvider time)
            {
                _time = time;
            }

            public bool TryGetRetryDelay(int attempt, Exception exception, out TimeSpan delay)
            {
                // Once attempt reaches 3, no retry is given, whatever the exception.
                if (attempt >= MaxRetries)
                {
                    delay = default(TimeSpan);
                    return false;
                }

                var httpStatusException = exception as HttpStatusCodeException;
                if (httpStatusException != null)
                {
                    if (httpStatusException.StatusCode == HttpStatusCode.Forbidden)
                    {
                        delay = default(TimeSpan);
                        return false;
                    }

                    // A service-unavailable exception with a Retry-After value retries after that
                    // value; without one it falls through to the generic rules below.
                    if (exception is HttpServiceUnavailableException serviceUnavailableException)
                    {
                        if (serviceUnavailableException.RetryAfter?.Delta != null)
                        {
                            // A negative delta, say -5 seconds, is clamped to zero so the retry
                            // runs at once.
                            delay = serviceUnavailableException.RetryAfter.Delta.Value;

                            if (delay < TimeSpan.Zero)
                            {
                                delay = TimeSpan.Zero;
                            }

                            return true;
                        }

                        if (serviceUnavailableException.RetryAfter?.Date != null)
                        {
                            // An absolute Retry-After date becomes a delay measured from the
                            // current UTC time: a date 90 seconds ahead gives 90 seconds, and one
                            // already passed gives zero.
                            delay = serviceUnavailableException.RetryAfter.Date.Value - _time.UtcNow;

                            if (delay < TimeSpan.Zero)
                            {
                                delay = TimeSpan.Zero;
                            }

                            return true;
                        }
                    }

                    // Not all 4xx errors are permanent, but most are. For now we'll treat all
                    // as permanent except where we've handled them explicitly. HTTP 429 is
                    // handled explicitly above because the server passes a custom RetryAfter
                    // header value.
                    if (httpStatusException.StatusCode >= HttpStatusCode.BadRequest &&
                        httpStatusException.StatusCode < HttpStatusCode.InternalServerError)
                    {
                        delay = default(TimeSpan);
                        return false;
                    }
                }

                // Reached by 5xx status exceptions and by non-status exceptions; whether they
                // retry depends only on their type here.
                if (exception is HttpRequestException || exception is TimeoutException)
                {
                    delay = DefaultRetryDelay;
                    return true;
                }

                delay = default(TimeSpan);
                return false;
            }
        }

        /// <summary>
        /// Retries only MsalClientException, at a fixed delay, while attempt is below maxAttempts.
        /// With maxAttempts of 3, attempts 1 and 2 get the delay and attempt 3 does not.
        /// </summary>
        internal sealed class SilentAuthRetryStrategy : IRetryStrategy
        {
            private readonly TimeSpan _delay;
            private readonly int _maxAttempts;

            public SilentAuthRetryStrategy(int maxAttempts, TimeSpan delay)
            {
                _maxAttempts = maxAttempts;
                _delay = delay;
            }

            public bool TryGetRetryDelay(int attempt, Exception exception, out TimeSpan delay)
            {
                if (attempt < _maxAttempts && exception is MsalClientException)
                {
                    delay = _delay;
                    return true;
                }

                delay = default(TimeSpan);
                return false;
            }
        }
    }
}
