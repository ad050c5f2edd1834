/*
 * Runs sign-in for an application and sender in the background, exposing the result once there is
 * one.
 */
using Melmeto.CloudSignatureUpdateAgent.Auth;

namespace Melmeto.CloudSignatureUpdateAgent
{
    internal interface IBackgroundSignin
    {
        void Start(AzureApplication azureApp, string sender);

        void Stop();

        IAuthenticationResult AuthenticationResult { get; }
    }
}
