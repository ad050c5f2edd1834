using System.Windows;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    /// <summary>
    /// Asks the user to sign in with an address: "Sign in" returns true, "Later" or closing the window false.
    /// </summary>
    internal partial class SignInWindow : Window
    {
        public SignInWindow(string smtpAddress)
        {
            InitializeComponent();
            Title = Properties.UI.Title;
            Message.Text = string.Format(Properties.UI.SignInMessage, smtpAddress);
            SignInButton.Content = Properties.UI.SignIn;
            LaterButton.Content = Properties.UI.Later;
        }

        private void SignIn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
