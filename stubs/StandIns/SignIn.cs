// Stand-in for an Azure AD sign-in (Azure AD is not rebuilt): writes what a sign-in leaves behind. For each address,
// the agent's MSAL v3 token cache gets that user's account, id token, access token and refresh token for the agent's
// configured application, encrypted as the agent's ProtectedFileCache encrypts it (DPAPI, current user), in the file
// that ProtectedFileCache reads. The agent then signs in silently through MSAL.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Melmeto.StandIns
{
    internal static class SignIn
    {
        private const string Scope = "00000002-0000-0000-c000-000000000000/.default";

        public static void Write(string agentPath, IEnumerable<string> addresses, JObject data)
        {
            var settings = (ClientSettingsSection)ConfigurationManager.OpenExeConfiguration(agentPath)
                .GetSection("applicationSettings/Melmeto.CloudSignatureUpdateAgent.Properties.Settings");
            string clientId = settings.Settings.Get("AzureApplicationId").Value.ValueXml.InnerText.ToLowerInvariant();
            string environment = new Uri(settings.Settings.Get("AzureApplicationAuthority").Value.ValueXml.InnerText).Host;

            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melmeto", "CloudSignatureUpdateAgent");
            string path = Path.Combine(directory, "TokenCache.msal.dat");
            JObject cache = File.Exists(path)
                ? JObject.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)))
                : new JObject();

            foreach (string address in addresses)
            {
                JObject tenant = Program.FindTenant(data, address)
                    ?? throw new ArgumentException($"No tenant in the data has the domain of {address}.");
                AddUser(cache, address.ToLowerInvariant(), ((string)tenant["Id"]).ToLowerInvariant(), clientId, environment);
                Console.WriteLine($"Signed in {address} for application {clientId}.");
            }

            Directory.CreateDirectory(directory);
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(cache.ToString()), null, DataProtectionScope.CurrentUser));
        }

        private static void AddUser(JObject cache, string address, string tenantId, string clientId, string environment)
        {
            // the same address keeps the same object id
            string objectId = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(address))).ToString();
            string homeAccountId = objectId + "." + tenantId;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // This id token is unsigned, with alg "none" and an empty signature part, unlike Azure
            // AD's id tokens, which are signed.
            string idToken = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(new JObject
            {
                ["aud"] = clientId, ["iss"] = $"https://{environment}/{tenantId}/v2.0", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
                ["name"] = address, ["oid"] = objectId, ["preferred_username"] = address, ["sub"] = objectId, ["tid"] = tenantId, ["ver"] = "2.0",
            }.ToString()) + ".";

            Put(cache, "Account", $"{homeAccountId}-{environment}-{tenantId}", new JObject
            {
                ["home_account_id"] = homeAccountId, ["environment"] = environment, ["realm"] = tenantId,
                ["local_account_id"] = objectId, ["username"] = address, ["authority_type"] = "MSSTS",
            });
            Put(cache, "IdToken", $"{homeAccountId}-{environment}-idtoken-{clientId}-{tenantId}-", Credential(
                "IdToken", homeAccountId, environment, clientId, idToken, tenantId));
            // The access and refresh token secrets are plain strings made from the object id, not
            // tokens issued by Azure AD. The access token expires 24 hours after now, so a now of
            // 1000 gives an expires_on of 87400.
            JObject accessToken = Credential("AccessToken", homeAccountId, environment, clientId, "access-token-" + objectId, tenantId);
            accessToken["target"] = Scope;
            accessToken["token_type"] = "Bearer";
            accessToken["cached_at"] = now.ToString();
            accessToken["expires_on"] = (now + 24 * 3600).ToString();
            accessToken["extended_expires_on"] = (now + 24 * 3600).ToString();
            Put(cache, "AccessToken", $"{homeAccountId}-{environment}-accesstoken-{clientId}-{tenantId}-{Scope}", accessToken);
            Put(cache, "RefreshToken", $"{homeAccountId}-{environment}-refreshtoken-{clientId}--", Credential(
                "RefreshToken", homeAccountId, environment, clientId, "refresh-token-" + objectId, null));
            Put(cache, "AppMetadata", $"appmetadata-{environment}-{clientId}", new JObject
            {
                ["environment"] = environment, ["client_id"] = clientId,
            });
        }

        private static JObject Credential(string type, string homeAccountId, string environment, string clientId, string secret, string realm)
        {
            var credential = new JObject
            {
                ["credential_type"] = type, ["home_account_id"] = homeAccountId, ["environment"] = environment,
                ["client_id"] = clientId, ["secret"] = secret,
            };
            if (realm != null)
            {
                credential["realm"] = realm;
            }

            return credential;
        }

        private static void Put(JObject cache, string section, string key, JObject item)
        {
            if (!(cache[section] is JObject items))
            {
                cache[section] = items = new JObject();
            }

            items[key.ToLowerInvariant()] = item;
        }

        private static string Base64Url(string json)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
