/*
 * Retries a prompt-free sign-in on a timer until one succeeds or a fixed number of attempts runs
 * out. Start records the application and sender, clears any earlier result, resets the attempt
 * counter and starts the timer with LoginEventHandler as its callback. Each tick blocks on the
 * authenticator; a non-null result is stored, the timer is stopped and the sign-in window is
 * closed. A null result or an exception uses up one attempt, and the timer stops when none remain.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Timers;

using Melmeto.CloudSignatureUpdateAgent.Auth;
using Melmeto.CloudSignatureUpdateAgent.Time;
using Melmeto.CloudSignatureUpdateAgent.UI;

using ElapsedEventHandler = System.Timers.ElapsedEventHandler;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal class BackgroundSignin : IBackgroundSignin
    {
        private readonly IAuthenticator _authenticator;
        private readonly IUserInterface _ui;
        private readonly ITimer _timer;

        private readonly double _interval;
        private readonly int _maxAttempts;

        private int AttemptsRemaining { get; set; }

        private AzureApplication AzureApplication { get; set; }
        public IAuthenticationResult AuthenticationResult { get; private set; }

        internal string Sender { get; set; }

        public BackgroundSignin(IUserInterface ui,
            IAuthenticator authenticator,
            ITimer timer,
            double interval,
            int attempts)
        {
            _authenticator = authenticator ?? throw new ArgumentNullException(nameof(authenticator));
            _ui = ui ?? throw new ArgumentNullException(nameof(ui));
            _timer = timer ?? throw new ArgumentNullException(nameof(timer));

            if (attempts <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(attempts));
            }
            _maxAttempts = attempts;

            if (interval <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(interval));
            }
            _interval = interval;

            Sender = string.Empty;
        }

        public void Start(AzureApplication azureApplication, string sender)
        {
            // Sender is assigned before the check, so a null or empty value is still stored when
            // the exception is thrown.
            Sender = sender;
            if (string.IsNullOrEmpty(sender))
            {
                throw new ArgumentNullException(nameof(sender));
            }

            AzureApplication = azureApplication ?? throw new ArgumentNullException(nameof(azureApplication));
            // Cleared so a result from an earlier run is not read as the outcome of this one.
            AuthenticationResult = null;

            AttemptsRemaining = _maxAttempts;

            _timer.StartTimer(LoginEventHandler, _interval, null);
        }

        public void Stop()
        {
            _timer.StopTimer();
        }

        public void LoginEventHandler(object source, ElapsedEventArgs args)
        {
            try
            {
                Trace.TraceInformation("Silent login attempt for " + Sender + ".");
                // GetAwaiter().GetResult() blocks the timer callback until the call finishes and
                // rethrows the original exception rather than an AggregateException.
                IAuthenticationResult authenticationResult = _authenticator.AuthenticateWithoutPromptAsync(AzureApplication, Sender, CancellationToken.None).GetAwaiter().GetResult();
                if (authenticationResult != null)
                {
                    AuthenticationResult = authenticationResult;
                    Stop();
                    _ui.CloseSignInWindow();
                    return;
                }
            }
            catch (Exception e)
            {
                Trace.TraceInformation($"Silent login failed for {Sender}. {e}");
            }
            // Success returns before this point, so only a null result or an exception uses up an
            // attempt; with attempts of 3, the third such tick takes the counter to 0 and stops
            // the timer.
            if (--AttemptsRemaining <= 0)
            {
                Stop();
            }
        }
    }
}
