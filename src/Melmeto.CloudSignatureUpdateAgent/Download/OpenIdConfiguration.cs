using System;
using Newtonsoft.Json;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// The parts of a domain's OpenID configuration document that the agent reads.
    /// </summary>
    internal sealed class OpenIdConfiguration
    {
        /// <summary>
        /// Json.NET fills these get-only properties through this constructor, pairing each
        /// parameter with its property by name.
        /// </summary>
        public OpenIdConfiguration(string issuer, string tenantRegionScope, string error)
        {
            Issuer = issuer;
            TenantRegionScope = tenantRegionScope;
            Error = error;
        }

        [JsonProperty("error")]
        public string Error { get; }

        public bool IsError => !string.IsNullOrEmpty(Error);

        /// <summary>
        /// The issuer names the tenant, as in https://sts.windows.net/{tenant id}/.
        /// </summary>
        [JsonProperty("issuer")]
        public string Issuer { get; }

        public Guid? TenantId =>
            Uri.TryCreate(Issuer, UriKind.Absolute, out Uri issuer) && issuer.Segments.Length > 1 &&
            Guid.TryParse(issuer.Segments[1].Trim('/'), out Guid tenantId)
                ? tenantId
                : (Guid?)null;

        [JsonProperty("tenant_region_scope")]
        public string TenantRegionScope { get; }
    }
}
