using Auth = Melmeto.CloudSignatureUpdateAgent.Auth;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    /// <summary>
    /// Parameters for the background timer
    /// </summary>
    internal class BackgroundTimerParameters
    {
        /// <summary>
        /// Azure application data.
        /// </summary>
        internal Auth.AzureApplication AzureApplication { get; set; }

        /// <summary>
        /// Authentication result.
        /// </summary>
        internal Auth.IAuthenticationResult AuthenticationResult { get; set; }

        internal string Sender { get; set; }
    }
}
