using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Shared.Client.App.Platform;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Security.Tests
{
    /// <summary>
    /// Sign-in through the browser (issue 8). The rules the jobs rest on: the local listener on the port of the settings
    /// hands the SAML response and the OIDC redirect to the waiting handler; the OIDC refresh token renews without the browser.
    /// </summary>
    public class ExternalSignInJobsTests
    {
        [Fact]
        public async Task TheLocalListenerHandsTheSamlResponseToTheWaitingHandler()
        {
            using var listener = new ExternalAuthenticationHandler { Port = FreePort() };
            var provider = new SamlProvider { Name = "corp-saml", RedirectUrl = "http://127.0.0.1:1/idp" };
            var received = new TaskCompletionSource();
            Assert.False(await new SamlHandler(provider, false, listener).RenewTokenAsync(() => { received.SetResult(); return Task.CompletedTask; }));

            using var http = new HttpClient();
            var saml = await http.PostAsync($"http://127.0.0.1:{listener.Port}/saml", new FormUrlEncodedContent([new("SAMLResponse", "PHNhbWw+")]));
            var other = await http.GetAsync($"http://127.0.0.1:{listener.Port}/other");

            await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(HttpStatusCode.OK, saml.StatusCode);
            Assert.Equal("PHNhbWw+", provider.Token);
            Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
        }

        [Fact]
        public async Task TheOidcRefreshTokenRenewsWithoutTheBrowserOnlyOnce()
        {
            using var controller = StandIn.Controller("controller.external.json", null, "--http");
            var issuer = $"http://127.0.0.1:{controller.Port}/idp/oidc/corp-oidc";
            var storage = new FileSecureStorage(StandIn.NewFolder());
            var provider = new OidcProvider { Name = "corp-oidc", RefreshToken = await SignInAsync(issuer, "alice") };
            provider.UpdateDetails(new ProviderNameObject { Issuer = issuer, ClientId = "security-client" });
            using var listener = new ExternalAuthenticationHandler { Port = FreePort() };
            var used = provider.RefreshToken;

            Assert.True(await new OidcHandler(provider, false, storage, listener).RenewTokenAsync(() => Task.CompletedTask));
            Assert.True(provider.HasTokens);
            Assert.Equal("alice", provider.Username);
            var stored = OidcRefreshToken.CreateFromJson(storage.FetchOidcRefreshToken("corp-oidc"));
            Assert.Equal(("alice", provider.RefreshToken), (stored.Username, stored.RefreshToken));
            controller.WaitFor("idp: refresh token used for alice", 5);

            provider.RefreshToken = used; // a used refresh token is refused: the browser sign-in starts instead
            Assert.False(await new OidcHandler(provider, false, storage, listener).RenewTokenAsync(() => Task.CompletedTask));
            Assert.False(provider.HasTokens);
            Assert.Null(storage.FetchOidcRefreshToken("corp-oidc"));
        }

        /// <summary>The authorization code flow at the stand-in IdP as any client does it; returns the refresh token</summary>
        private static async Task<string> SignInAsync(string issuer, string user)
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var redirect = "http://127.0.0.1:1/oidc";
            var form = await http.GetStringAsync($"{issuer}/authorize?response_type=code&client_id=security-client&state=s&redirect_uri={Uri.EscapeDataString(redirect)}");
            var fields = Regex.Matches(form, "name=\"([^\"]+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            fields["username"] = user;
            fields["password"] = user + "-password";
            var location = (await http.PostAsync($"{issuer}/authorize", new FormUrlEncodedContent(fields))).Headers.Location!.ToString();
            var code = Uri.UnescapeDataString(Regex.Match(location, "code=([^&]+)").Groups[1].Value);
            var tokens = await http.PostAsync($"{issuer}/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirect, ["client_id"] = "security-client"
            }));
            return System.Text.Json.JsonDocument.Parse(await tokens.Content.ReadAsStringAsync()).RootElement.GetProperty("refresh_token").GetString()!;
        }

        private static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
