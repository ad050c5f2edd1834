/*
 * Builds a SignatureDownloader wired as the program's start wires it, with every network, user,
 * clock, log and sign-in edge replaced by the doubles it exposes. Tests route what they need on
 * Http, usually through WithTenant, then call CreateDownloader or DownloadAsync. Afterwards they
 * read the doubles and the ProfileAddress. The doubles live as long as the Agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Auth;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Time;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    /// <summary>
    /// The downloader joined as the start joins it, with the doubles at its edges: HTTP, the user, the clock, Azure AD's sign-in.
    /// </summary>
    internal sealed class Agent
    {
        public const string OpenIdBase = "https://login.test/";
        public const string GeoLocate = "https://geo.test/";
        public const string GeoLocateGermany = "https://geo-de.test/";
        public const string SignaturesUrl = "https://signatures.test/api/v1/signatures/get";
        /// <summary>
        /// Shared by all tests in the run. WithTenant puts it into every routed domain's issuer, so
        /// accounts built with it belong to that domain's tenant.
        /// </summary>
        public static readonly string TenantId = Guid.NewGuid().ToString();
        public static readonly AzureApplication Application =
            new AzureApplication(Guid.NewGuid(), new Uri("http://localhost"), "https://login.microsoftonline.com/common");

        public FakeHttp Http { get; } = new FakeHttp();
        public FakeUi Ui { get; } = new FakeUi();
        public FakeTime Time { get; } = new FakeTime();
        public FakeLog Log { get; } = new FakeLog();
        public FakeAuthenticator Auth { get; } = new FakeAuthenticator();

        public static string OpenIdUrl(string domain) => OpenIdBase + domain + "/.well-known/openid-configuration";

        /// <summary>The domain's tenant in region EU, whose signature service the geo-locate service knows.</summary>
        public Agent WithTenant(string domain)
        {
            // The issuer carries TenantId, which ties the domain to its tenant. No route is set
            // for GeoLocateGermany, so any request there fails as an unreachable network.
            Http.On(OpenIdUrl(domain), _ => FakeHttp.Json(new { issuer = $"https://sts.windows.net/{TenantId}/", tenant_region_scope = "EU" }));
            // SignaturesUrl lies under this endpoint, so tests answer the signature request there.
            Http.On(GeoLocate + domain, _ => FakeHttp.Json(new { Endpoint = "https://signatures.test" }));
            return this;
        }

        /// <summary>The service's answer: the first signature for new messages, the last for replies.</summary>
        public static HttpResponseMessage Signatures(int updateFrequency, params RenderedSignature[] signatures) =>
            FakeHttp.Json(new SignatureResponse(
                new SignatureOutlookSettings(signatures[0].Id, signatures.Last().Id, false, updateFrequency, false, false),
                signatures));

        public SignatureDownloader CreateDownloader()
        {
            // A new MemoryCache per downloader keeps located service endpoints from carrying over
            // between downloaders. The retry strategy has the same arguments as in
            // RetryPolicyTests.
            return new SignatureDownloader(
                Log,
                new OpenIdConfigurationLoader(Http.Client, OpenIdBase),
                new SignatureServiceLocator(Http.Client, GeoLocate, GeoLocateGermany, new MemoryCache(Guid.NewGuid().ToString())),
                new ApplicationPicker(Application, new Dictionary<string, AzureApplication>()),
                Ui,
                Auth,
                new SignatureServiceClientFactory(Http.Client, Log),
                new MachineInfoProvider(),
                Time,
                new SignatureDownloader.SilentAuthRetryStrategy(3, TimeSpan.FromSeconds(10)),
                new BackgroundSignin(Ui, Auth, new TimerWrapper(), 10, 1000));
        }

        public async Task<ProfileAddress> DownloadAsync(string address)
        {
            var profileAddress = new ProfileAddress(new MailAddress(address), true);
            // Each call gets a new downloader and a new Stats, so repeated downloads share only
            // the doubles.
            await CreateDownloader().GetSignaturesAsync(new[] { profileAddress }, new Stats(), CancellationToken.None);
            // Returns the instance the downloader worked on, so its status and signatures show the
            // outcome.
            return profileAddress;
        }
    }
}
