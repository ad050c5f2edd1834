/*
 * Immutable description of an Azure application registration: its id, its redirect URI and its
 * common authority.
 */
using System;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal sealed class AzureApplication
    {
        public AzureApplication(Guid id, Uri redirectUri, string commonAuthority)
        {
            Id = id;
            RedirectUri = redirectUri;
            CommonAuthority = commonAuthority;
        }

        public string CommonAuthority { get; }

        public Guid Id { get; }

        /// <summary>
        /// The /.default suffix asks for the permissions configured statically for that resource;
        /// this is the only scope used by the authenticator.
        /// </summary>
        public static readonly string[] AzureAdScopes = new[] { "00000002-0000-0000-c000-000000000000/.default" };

        public Uri RedirectUri { get; }
    }
}
