/*
 * Tests the protected file token cache. A cache saved through it is encrypted on disk, yet MSAL
 * can still sign in silently from it. A legacy ADAL cache, found in either the temp or the data
 * folder, is moved and read back. It reports as non-MSAL on the first load and as MSAL on a later
 * load. MsalCache builds an MSAL JSON cache by hand with account, id-token, access-token and
 * refresh-token entries for the agent's application.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Auth;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.FileSystem;
using Newtonsoft.Json;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class TokenCacheTests : TempFolderTest
    {
        private readonly FakeLog _log = new FakeLog();

        /// <summary>
        /// Each call returns a new instance over the same folder, so a second instance reads what
        /// the first one wrote.
        /// </summary>
        private ProtectedFileCache CreateCache(string folder) => new ProtectedFileCache(new FileSystemWrapper(), folder, _log);

        /// <summary>An MSAL v3 cache with a valid access token of the agent's application for <paramref name="user"/>.</summary>
        private static byte[] MsalCache(string user)
        {
            // The home account id is the object id, a dot and the tenant id; the same object id
            // appears in local_account_id and the oid claim.
            string home = "5e1f0c7a-0000-0000-0000-00000000000a." + Agent.TenantId;
            // The id-token claims are serialized to JSON and base64url-encoded: padding is
            // trimmed, '+' becomes '-' and '/' becomes '_'.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                aud = Agent.Application.Id, iss = $"https://login.microsoftonline.com/{Agent.TenantId}/v2.0", tid = Agent.TenantId,
                oid = "5e1f0c7a-0000-0000-0000-00000000000a", preferred_username = user, sub = "jane", ver = "2.0",
            }))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Fields shared by every credential entry, spliced in through the COMMON placeholder.
            string common = "'home_account_id':'HOME','environment':'login.microsoftonline.com','client_id':'CLIENT'";
            // The template uses single quotes and placeholder words. COMMON is replaced first
            // because it contains the HOME and CLIENT placeholders that the later replacements
            // fill. Expiry is set one hour after the cached time, so the access token is still
            // valid.
            string json = ("{'Account':{'a':{'home_account_id':'HOME','environment':'login.microsoftonline.com','realm':'TENANT'," +
                    "'local_account_id':'5e1f0c7a-0000-0000-0000-00000000000a','username':'USER','authority_type':'MSSTS'}}," +
                "'IdToken':{'i':{COMMON,'credential_type':'IdToken','realm':'TENANT','secret':'eyVqpOsfThAhe94oPb2.IDT.'}}," +
                "'AccessToken':{'t':{COMMON,'credential_type':'AccessToken','realm':'TENANT','secret':'cached-access-token'," +
                    "'target':'00000002-0000-0000-c000-000000000000/.default','cached_at':'NOW','expires_on':'EXP','extended_expires_on':'EXP'}}," +
                "'RefreshToken':{'r':{COMMON,'credential_type':'RefreshToken','secret':'refresh-token'}}}")
                .Replace("COMMON", common).Replace('\'', '"').Replace("HOME", home).Replace("CLIENT", Agent.Application.Id.ToString())
                .Replace("TENANT", Agent.TenantId).Replace("USER", user).Replace("IDT", payload)
                .Replace("NOW", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString())
                .Replace("EXP", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString());
            return Encoding.UTF8.GetBytes(json);
        }

        [Fact]
        public async Task MsalSignsInSilentlyFromTheCacheThatWasSavedProtected()
        {
            CreateCache(Folder).SaveCache(MsalCache("jane@contoso.com"));
            // The stored file must not contain the access token in readable form.
            Assert.DoesNotContain("cached-access-token", File.ReadAllText(Path.Combine(Folder, "TokenCache.msal.dat")));
            // The OpenID loader gets an HTTP fake with no handlers registered.
            var authenticator = new AzureActiveDirectoryAuthenticator(
                new AuthenticationContextFactory(new AuthenticationClientFactory(), _log),
                new OpenIdConfigurationLoader(new FakeHttp().Client, Agent.OpenIdBase),
                _log,
                CreateCache(Folder));

            IAuthenticationResult result = await authenticator.AuthenticateWithoutPromptAsync(Agent.Application, "jane@contoso.com", CancellationToken.None);

            // The result is the access token taken from the saved cache.
            Assert.Equal("cached-access-token", result.AccessToken);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnAdalCacheBecomesTheMsalCache(bool inTempArea)
        {
            string temp = Path.Combine(Folder, "Temp"), data = Path.Combine(Folder, "Data");
            Directory.CreateDirectory(inTempArea ? temp : data);
            byte[] adal = Encoding.UTF8.GetBytes("ADAL v3 cache");
            // The legacy file is protected for the current user, as the cache reads it.
            File.WriteAllBytes(Path.Combine(inTempArea ? temp : data, "TokenCache.dat"), ProtectedData.Protect(adal, null, DataProtectionScope.CurrentUser));

            // Migration moves user data from the temp folder into the data folder.
            UserData.MigrateUserData(temp, data);
            ProtectedFileCache cache = CreateCache(UserData.GetTokenCacheFilePath(data));

            // The first load returns the legacy bytes and reports them as non-MSAL.
            Assert.Equal(adal, cache.LoadCache());
            Assert.False(cache.IsMsal);
            Assert.False(File.Exists(Path.Combine(temp, "TokenCache.dat")));
            // A fresh cache over the same path loads the same bytes but now reports them as MSAL,
            // so the first load left them stored in the MSAL form.
            ProtectedFileCache later = CreateCache(UserData.GetTokenCacheFilePath(data));
            Assert.Equal(adal, later.LoadCache());
            Assert.True(later.IsMsal);
        }
    }
}
