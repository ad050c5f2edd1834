/*
 * User prompts: message boxes, an Outlook restart notice, and the sign-in windows for an SMTP
 * address.
 */
using System.Windows;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    internal interface IUserInterface
    {
        MessageBoxResult ShowMessageBox(string message);
        void ShowOutlookRestartPrompt();

        bool ShowSignInWindow(string smtpAddress);
        void CloseSignInWindow();

        bool ShowSignedInWindow();
    }
}
