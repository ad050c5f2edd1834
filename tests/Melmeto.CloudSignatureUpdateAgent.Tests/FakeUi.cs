/*
 * Plays the user for the downloader. It records windows, messages and prompts, and answers the
 * sign-in window from SignIn. When SignIn gives null, it blocks until CloseSignInWindow is called
 * or ten seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Melmeto.CloudSignatureUpdateAgent.UI;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    /// <summary>
    /// The user: answers the sign-in window with <see cref="SignIn"/> ("Later" by default); a null answer keeps
    /// the window open until the background sign-in closes it, as the real window does.
    /// </summary>
    internal sealed class FakeUi : IUserInterface
    {
        private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();

        public Func<string, bool?> SignIn { get; set; } = _ => false;
        public List<string> SignInWindows { get; } = new List<string>();
        public List<string> Messages { get; } = new List<string>();
        public int RestartPrompts { get; private set; }
        public int SignedInWindows { get; private set; }
        /// <summary>
        /// Volatile because the background sign-in reads it from another thread, while
        /// ShowSignInWindow blocks, to learn which window is open.
        /// </summary>
        public volatile string Showing;

        public MessageBoxResult ShowMessageBox(string message)
        {
            Messages.Add(message);
            return MessageBoxResult.OK;
        }

        public void ShowOutlookRestartPrompt() => RestartPrompts++;

        public bool ShowSignInWindow(string smtpAddress)
        {
            SignInWindows.Add(smtpAddress);
            bool? answer = SignIn(smtpAddress);
            if (answer.HasValue) return answer.Value;

            // Reset before Showing is set, so a close left over from an earlier window cannot
            // release this one.
            _closed.Reset();
            Showing = smtpAddress;
            bool closed = _closed.Wait(TimeSpan.FromSeconds(10));
            Showing = null;
            // A closed window answers false, like Later. A timeout throws, so a missing close
            // fails the test instead of hanging it.
            return closed ? false : throw new TimeoutException("The sign-in window was not closed.");
        }

        public void CloseSignInWindow() => _closed.Set();

        public bool ShowSignedInWindow()
        {
            SignedInWindows++;
            return true;
        }
    }
}
