using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    /// <summary>
    /// The agent's dialogs in WPF. The agent calls them from background threads: each dialog runs on an STA thread of its own.
    /// </summary>
    internal sealed class UserInterface : IUserInterface
    {
        private readonly object _signInWindowLock = new object();
        private Action _closeSignInWindow;
        private bool _signInWindowClosed;

        /// <summary>
        /// Runs the dialog on a new STA thread, as WPF requires, and blocks the caller until it
        /// closes. An exception from the dialog is rethrown here with its original stack trace.
        /// </summary>
        private static T ShowOnStaThread<T>(Func<T> showDialog)
        {
            T result = default(T);
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    result = showDialog();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }

            return result;
        }

        public MessageBoxResult ShowMessageBox(string message)
        {
            return ShowOnStaThread(() => MessageBox.Show(message, Properties.UI.Title));
        }

        public void ShowOutlookRestartPrompt()
        {
            ShowOnStaThread(() => new RestartOutlookWindow(new RestartOutlookViewModel()).ShowDialog());
        }

        /// <returns><c>true</c> when the user chose to sign in; <c>false</c> for later, or when the window was closed.</returns>
        public bool ShowSignInWindow(string smtpAddress)
        {
            // Reset before the thread starts so an earlier close cannot close this window. From
            // here on, a CloseSignInWindow call is remembered even if it arrives before the window
            // exists.
            _signInWindowClosed = false;
            return ShowOnStaThread(() =>
            {
                var window = new SignInWindow(smtpAddress);
                lock (_signInWindowLock)
                {
                    // CloseSignInWindow runs on another thread, so Close is queued on the window's
                    // dispatcher.
                    _closeSignInWindow = () => window.Dispatcher.BeginInvoke(new Action(window.Close));
                    if (_signInWindowClosed)
                    {
                        // Closed while the window was being created: the close runs once the dialog shows.
                        _closeSignInWindow();
                    }
                }
                try
                {
                    return window.ShowDialog() == true;
                }
                finally
                {
                    // Cleared so that a later CloseSignInWindow does not act on a window that is
                    // already gone.
                    _closeSignInWindow = null;
                }
            });
        }

        /// <summary>
        /// May be called from any thread, before or while the sign-in window shows.
        /// </summary>
        public void CloseSignInWindow()
        {
            lock (_signInWindowLock)
            {
                _signInWindowClosed = true;
                _closeSignInWindow?.Invoke();
            }
        }

        public bool ShowSignedInWindow()
        {
            return ShowOnStaThread(() => MessageBox.Show(Properties.UI.SignedIn, Properties.UI.Title)) == MessageBoxResult.OK;
        }
    }
}
