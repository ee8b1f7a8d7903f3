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
    /// The controller stand-in with its SAML and OIDC identity providers (controller.external.json, the SAML response
    /// posted to the clients' listener on SamlPort) and the VPN driver stand-in
    /// </summary>
    public sealed class ExternalSignInStandIns : IDisposable
    {
        public readonly int SamlPort = ExternalSignInJobsTests.FreePort();
        public readonly StandIn Controller;
        public readonly StandIn VpnDriver;

        public ExternalSignInStandIns()
        {
            var config = Path.Combine(StandIn.NewFolder(), "controller.json");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(StandIn.Repo, "stubs", "controller", "controller.external.json"))
                .Replace("127.0.0.1:29001/", $"127.0.0.1:{SamlPort}/"));
            Controller = StandIn.Controller(config);
            VpnDriver = StandIn.VpnDriver(Controller);
        }

        public StandIn Client(string? data = null) => StandIn.ExternalClient(Controller, SamlPort, data, VpnDriver.Port);

        public void Dispose()
        {
            VpnDriver.Dispose();
            Controller.Dispose();
        }
    }

    /// <summary>
    /// Sign-in through the browser (issue 8): the jobs through the program, stubs/ui playing the browser; then the rules
    /// they rest on: the local listener on the port of the settings hands the SAML response and the OIDC redirect to the
    /// waiting handler; the OIDC refresh token renews without the browser.
    /// </summary>
    public class ExternalSignInJobsTests(ExternalSignInStandIns standIns) : IClassFixture<ExternalSignInStandIns>
    {
        private const string Connected = "until:[\"view\\\":\\\"Connected\"]";
        private const string NoActions = "next:[\"userActions\\\":[]\"]";

        /// <summary>Runs stubs/ui with the calls, its browser signing in as the user</summary>
        private static string[] Ui(StandIn client, string user, string password, params string[] calls) =>
            client.Ui(new[] { "--wait", "0", "--timeout", "40", "--browser-user", user, "--browser-password", password }.Concat(calls).ToArray());

        /// <summary>The first calls of a new client: the profile of the identity provider, then the given calls</summary>
        private string[] WithProfile(string idp, bool autoLogin, params string[] calls) => new[] { "ready:[false,null]", "verifyUserApproval",
            $"setMimeUrl:[\"{standIns.Controller.ProfileLink.Replace("idp=corp-saml", "idp=" + idp)}\",{autoLogin.ToString().ToLowerInvariant()}]",
            "until:[\"type\\\":\\\"external\"]" }.Concat(calls).ToArray();

        [Fact]
        public void SamlSignInConnects()
        {
            using var client = standIns.Client();

            var output = Ui(client, "alice", "alice-password", WithProfile("corp-saml", false, "loginSaml", Connected));

            Assert.Contains(output, l => l.StartsWith("browser form POST http://127.0.0.1:" + standIns.SamlPort + "/saml"));
            Assert.Contains("\"view\":\"Connected\"", output.Last());
        }

        /// <summary>A data folder in which alice signed in through the browser at the OIDC provider</summary>
        private string SignedInWithOidc()
        {
            using var client = standIns.Client();
            Assert.Contains("\"view\":\"Connected\"", Ui(client, "alice", "alice-password", WithProfile("corp-oidc", false, "loginSaml", Connected)).Last());
            return client.Folder;
        }

        [Fact]
        public void OidcSignInConnectsAndTheRefreshTokenSignsInNextTime()
        {
            using var again = standIns.Client(SignedInWithOidc());

            var output = Ui(again, "nobody", "", "ready:[false,null]", "until:[\"username\\\":\\\"alice\"]", "loginSaml", Connected);

            Assert.Contains("\"view\":\"Connected\"", output.Last());
            Assert.DoesNotContain(output, l => l.StartsWith("notify samlLink"));
            again.WaitFor("with the refresh token.", 1);
        }

        [Theory]
        [InlineData("corp-saml", "Sign-in at the identity provider failed.")]
        [InlineData("corp-oidc", "Please contact your administrator.")]
        public void FailedSignInAtTheIdentityProviderShowsTheMessage(string idp, string message)
        {
            using var client = standIns.Client();

            var output = Ui(client, "alice", "wrong", WithProfile(idp, false, "loginSaml", "next:[\"errorMessage\"]"));

            Assert.Contains($"\"errorMessage\":\"{message}\"", output.Last());
        }

        [Fact]
        public void SwitchUserExternalSignsInAsAnotherUser()
        {
            using var again = standIns.Client(SignedInWithOidc());

            var output = Ui(again, "bob", "bob-password", "ready:[false,null]", "until:[\"username\\\":\\\"alice\"]", "switchUserExternal", Connected);

            Assert.Contains(output, l => l.StartsWith("notify samlLink") && l.Contains("prompt=login"));
            again.WaitFor("Username: bob", 1);
        }

        [Fact]
        public void AutoSamlStartsTheSignInWithoutLoginSaml()
        {
            using var client = standIns.Client();

            var output = Ui(client, "alice", "alice-password", new[] { "setAutoSaml:[true]" }.Concat(WithProfile("corp-saml", true, Connected)).ToArray());

            Assert.DoesNotContain(output, l => l.StartsWith("reply loginSaml"));
            Assert.Contains("\"view\":\"Connected\"", output.Last());
        }

        [Theory]
        [InlineData("corp-saml", "60be86a0-1c8f-f43c-f3bc-efc853f0901f", "renewSaml", "renew-saml")]
        [InlineData("corp-oidc", "a5247b1f-9a2d-60f6-8598-a265cdd1c6c5", "renewOidc", "renew-oidc")]
        public void ExternalRemediesAreClearedAndTheSessionStaysConnected(string idp, string providerId, string renew, string renewId)
        {
            using var client = standIns.Client();

            var ui = Task.Run(() => Ui(client, "alice", "alice-password", WithProfile(idp, false, "loginSaml", Connected, "until:[\"enterPasswordExternal\"]",
                "respondEnterPasswordExternal:[\"remedy-1\"]", NoActions, $"until:[\"{renew}\"]", $"respondRenewExternal:[\"{renewId}\"]", NoActions, Connected)));
            client.WaitFor("Logged in to the gateway.", 30);
            standIns.VpnDriver.Command("push Office {\"method\":\"password-authentication\",\"params\":{\"message\":\"Confirm\",\"actionIdentifier\":\"remedy-1\"," +
                                       $"\"claimSuffix\":\"step-up\",\"providerId\":\"{providerId}\"}}}}");
            client.WaitFor("RemoveRequest 'EnterPasswordExternalAction'", 30);
            var jti = Regex.Matches(string.Join("\n", client.Output), @"Claims token updated \[TokenId: ([0-9a-f-]+)").Last().Groups[1].Value;
            standIns.VpnDriver.Command($"push Office {{\"method\":\"token-renewal-notification\",\"params\":{{\"id\":\"{jti}\",\"timeLeft\":0}}}}");

            var output = ui.Result;
            Assert.Contains("\"view\":\"Connected\"", output.Last());
            Assert.Contains("\"userActions\":[]", output.Last());
        }

        // ---- the rules the jobs rest on ----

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

        internal static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
