/*
 * Runs one download for two addresses. The user answers Later for the first and leaves the
 * second's sign-in window open until a background sign-in succeeds and closes it.
 */
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class BackgroundSigninTests
    {
        [Fact]
        public async Task LaterPostponesAndABackgroundSigninClosesTheWindowAndTheDownloadGoesOn()
        {
            var agent = new Agent().WithTenant("contoso.com");
            agent.Http.On(Agent.SignaturesUrl, _ => Agent.Signatures(3600, SignatureWriterTests.CreateSignature(System.Guid.NewGuid(), "Contoso")));
            agent.Ui.SignIn = address => address == "later@contoso.com" ? false : (bool?)null;
            // Silent sign-in fails until the user signs in elsewhere while the window is open.
            agent.Auth.Silent = sender => agent.Ui.Showing == sender ? new Token("background") : null;
            var later = new ProfileAddress(new MailAddress("later@contoso.com"), true);
            var jane = new ProfileAddress(new MailAddress("jane@contoso.com"), true);

            await agent.CreateDownloader().GetSignaturesAsync(new[] { later, jane }, new Stats(), CancellationToken.None);

            // Both windows appear in order, so the Later answer does not stop the second address.
            Assert.Equal(new[] { "later@contoso.com", "jane@contoso.com" }, agent.Ui.SignInWindows);
            Assert.Equal(AddressStatus.Postponed, later.Status);
            Assert.Contains("later@contoso.com", agent.Log.Message(EventId.SignatureUpdatePostponed));
            Assert.Equal(AddressStatus.DownloadedFromServer, jane.Status);
            Assert.Equal("Contoso", jane.Signatures.Single().Name);
            // There is exactly one signature request: the postponed address never reaches the
            // service, and the request that is made carries the token won in the background.
            var request = Assert.Single(agent.Http.Requests, r => r.Request.RequestUri.AbsoluteUri == Agent.SignaturesUrl);
            Assert.Equal("Bearer background", request.Request.Headers.Authorization.ToString());
            Assert.Contains("\"Sender\":\"jane@contoso.com\"", request.Body);
        }
    }
}
