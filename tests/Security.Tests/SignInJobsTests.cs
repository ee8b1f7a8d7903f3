using System.Reflection;
using System.Text;
using Shared.Client;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Security.Tests
{
    /// <summary>
    /// The controller stand-in (claims tokens living 6 s, one user licence) and the VPN driver stand-in
    /// </summary>
    public sealed class SignInStandIns : IDisposable
    {
        public readonly StandIn Controller = StandIn.Controller("controller.signin-test.json");
        public readonly StandIn VpnDriver;

        /// <summary>A data folder in which a first run of the program added the controller's profile</summary>
        private readonly string _profile = StandIn.NewFolder();

        public SignInStandIns()
        {
            VpnDriver = StandIn.VpnDriver(Controller);
            using var client = Client(_profile);
            client.Ui("--wait", "0", "ready:[false,null]", "verifyUserApproval", $"setMimeUrl:[\"{Controller.ProfileLink}\",false]");
        }

        public StandIn Client(string data) => StandIn.Client(dataFolder: data, vpnDriverPort: VpnDriver.Port);

        /// <summary>The program on a copy of the data folder with the profile</summary>
        public StandIn ClientWithProfile(out string data)
        {
            data = StandIn.NewFolder();
            foreach (var file in Directory.GetFiles(_profile).Where(f => !f.EndsWith(".log")))
                File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
            return Client(data);
        }

        public void Dispose()
        {
            VpnDriver.Dispose();
            Controller.Dispose();
        }
    }

    public class SignInJobsTests(SignInStandIns standIns) : IClassFixture<SignInStandIns>
    {
        private const string Credentials = "next:[\"\\\"type\\\":\\\"credentials\\\"\"]";
        private const string Connected = "next:[\"\\\"view\\\":\\\"Connected\\\"\"]";

        private static string LastModel(string[] output) => output.Last(l => l.StartsWith("notify setModel "));

        private StandIn ClientWithProfile(out string data) => standIns.ClientWithProfile(out data);

        private static string Login(string user, bool rememberMe = false) =>
            $"loginCredentials:[\"{user}\",\"{user}-password\",{rememberMe.ToString().ToLowerInvariant()},false]";

        [Fact]
        public void GoodSignInConnectsWithTheEntitledSitesAndListsTheEntitlements()
        {
            using var client = ClientWithProfile(out _);

            var output = client.Ui("--wait", "0", "ready:[false,null]", Credentials, Login("alice"), Connected, "getEntitlements");

            Assert.Contains("\"sites\":[{\"name\":\"Office\",\"description\":\"Office network\",\"entitlementCount\":1,\"connected\":true", LastModel(output));
            Assert.Contains("reply getEntitlements [{\"name\":\"Office\",\"entitlements\":[{\"name\":\"Intranet\",\"policyNames\":[\"Staff access\"]}]}]", output);
            standIns.VpnDriver.WaitFor("gateway 'gateway-1': login -> true", 5);
        }

        [Fact]
        public void WrongPasswordShowsTheMessageUntilRemoved()
        {
            using var client = ClientWithProfile(out _);

            var output = client.Ui("--wait", "0", "ready:[false,null]", Credentials, "loginCredentials:[\"alice\",\"wrong\",false,false]",
                "next:[\"errorMessage\"]", "removeLoginError");

            Assert.Contains(output, l => l.Contains("\"errorMessage\":\"Sign-in failed. Please check your username and password.\""));
            Assert.DoesNotContain("errorMessage", LastModel(output));
        }

        /// <summary>A data folder in which alice signed in with rememberMe</summary>
        private string Remembered()
        {
            using var client = ClientWithProfile(out var data);
            client.Ui("--wait", "0", "ready:[false,null]", Credentials, Login("alice", rememberMe: true), Connected);
            return data;
        }

        [Fact]
        public void RememberedCredentialsSignInOnTheNextStartAndLogoutForgetsThem()
        {
            var data = Remembered();
            using (var restarted = standIns.Client(data))
            {
                var output = restarted.Ui("--wait", "0", "ready:[true,null]", Connected, "logout", Credentials);
                Assert.Contains(output, l => l.Contains("\"autoLoginOngoing\":true"));
                standIns.Controller.WaitFor("controller: logout of claims token", 5);
                standIns.VpnDriver.WaitFor("disconnected, 1 site(s) dropped", 5);
            }

            using var again = standIns.Client(data);
            var model = LastModel(again.Ui("--wait", "1", "ready:[true,null]", Credentials));
            Assert.Contains("\"autoLoginOngoing\":false,\"rememberMe\":false", model);
            Assert.Contains("\"view\":\"Login\"", model);
        }

        [Fact]
        public void StoredCredentialsSignInWhenAsked()
        {
            using var restarted = standIns.Client(Remembered());

            var output = restarted.Ui("--wait", "0", "ready:[false,null]", Credentials, "loginCredentials:[\"alice\",\"\",true,true]", Connected);

            Assert.Contains("\"view\":\"Connected\"", LastModel(output));
        }

        [Fact]
        public void CancelAutoLoginDropsTheAttemptUnderWayAndStopsTheRetries()
        {
            var data = Remembered();
            using var restarted = standIns.Client(data);
            standIns.Controller.Freeze(true);
            Task<string[]> ui;
            try
            {
                // the model without the auto-login comes at once, while the attempt still waits for the controller
                ui = Task.Run(() => restarted.Ui("--wait", "6", "--timeout", "3", "ready:[true,null]", "next:[\"\\\"autoLoginOngoing\\\":true\"]", "cancelAutoLogin",
                    "next:[\"\\\"autoLoginOngoing\\\":false\"]"));
                restarted.WaitFor("Auto-login cancelled by the user.", 20);
                Thread.Sleep(3000);
            }
            finally
            {
                standIns.Controller.Freeze(false);
            }

            var output = ui.Result;
            Assert.DoesNotContain(output, l => l.StartsWith("timeout"));
            Assert.Contains("\"view\":\"Login\"", LastModel(output));
            Assert.DoesNotContain(restarted.Output, l => l.Contains("Logged in.") || l.Contains("Retrying auto-login"));
            Assert.Contains("[\"alice\",\"alice-password\"]", File.ReadAllText(Path.Combine(data, "secure.json")));
        }

        [Fact]
        public void SuspendDropsTheDriverConnectionAndResumeConnectsAgain()
        {
            using var client = ClientWithProfile(out _);

            var output = client.Ui("--wait", "0", "ready:[false,null]", Credentials, "resume", Login("alice"), Connected, "suspend",
                "next:[\"\\\"view\\\":\\\"Connected\\\",\\\"suspended\\\":true\"]", "resume",
                "next:[\"\\\"view\\\":\\\"Connected\\\",\\\"suspended\\\":false\"]");

            Assert.Equal(2, output.Count(l => l == "reply resume null")); // also before the sign-in
            Assert.DoesNotContain(output, l => l.StartsWith("timeout"));

            // a listener of the web status that comes after the session gets its updates; a new claims token keeps the suspension
            var sessions = new SessionCollection();
            var settings = Fake<ISettingsManager>.Create((_, _) => null);
            var status = new StatusProvider(new SetupLogic(null, settings, null), new LogPackageHandler(settings, null), settings, Fake<ISecureStorage>.Create((_, _) => null), null, null, null, sessions);
            var details = new SessionDetailsHandler();
            sessions.CurrentSessionLogic = Fake<ISessionLogic>.Create((m, _) => m.Name == "get_SessionDetailsHandler" ? details : m.Name == "get_ActionCenter" ? Fake<IActionCenter>.Create((_, _) => null) : null);
            var updates = 0;
            status.OnWebStatusUpdated += () => updates++;
            details.Suspend(true);
            details.OnNewClaimsToken(null);
            Assert.Equal((1, SessionState.Suspended, true), (updates, details.SessionDetails.State, details.SessionDetails.SuspendedByPolicy));
        }

        [Fact]
        public void ClaimsTokenIsRenewedBeforeItExpiresAndTheGatewayGetsIt()
        {
            using var client = ClientWithProfile(out var data);

            var output = client.Ui("--wait", "5", "ready:[false,null]", Credentials, Login("alice"), Connected);

            var log = File.ReadAllText(Path.Combine(data, "client.log"));
            Assert.Contains("ControllerLogic.Process: Refreshing claims token", log);
            Assert.Contains("Request 'update-tokens' completed.", log);
            Assert.DoesNotContain("Gateway request failed", log);
            Assert.Contains("\"view\":\"Connected\"", LastModel(output));
        }

        [Fact]
        public void DeviceClaimsOfTheControllerReachTheAuthorizeCall()
        {
            using var client = ClientWithProfile(out _);

            client.Ui("--wait", "0", "ready:[false,null]", Credentials, Login("alice"), Connected);

            var authorize = standIns.Controller.WaitFor("\"scripts\":{\"os-release\":{\"osId\"", 5);
            Assert.Contains("\"onDemand\":{\"hostsFile\":true}", authorize);
        }

        [Fact]
        public void LicenceLimitEndsSignInInTheLicenceError()
        {
            using var first = ClientWithProfile(out _);
            first.Ui("--wait", "0", "ready:[false,null]", Credentials, Login("alice"), Connected);
            using var second = ClientWithProfile(out _);

            var output = second.Ui("--wait", "1", "ready:[false,null]", Credentials, Login("bob"), "next:[\"errorMessage\"]");

            Assert.Contains(output, l => l.Contains("\"errorMessage\":\"No licence is available for this user.\""));
            Assert.DoesNotContain(output, l => l.Contains("\"view\":\"Connected\""));
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void TokenValidityFollowsTheGatewayNotices()
        {
            var tokens = new TokenProvider { ClaimsToken = ClaimsToken("c1") };
            tokens.AuthorizationData = new AuthorizationData { Tokens = new List<EntitlementToken> { EntitlementToken("e1", "Office") } };
            var expired = 0;
            tokens.OnClaimsTokenExpired += () => expired++;

            Assert.False(tokens.UpdateTokenId("other", 5));
            Assert.True(tokens.UpdateTokenId("c1", 5));
            Assert.Equal(TokenValidity.NeedsRefresh, tokens.ClaimsTokenValidity);
            Assert.True(tokens.UpdateTokenId("c1", 0));
            Assert.Equal((TokenValidity.Expired, 1), (tokens.ClaimsTokenValidity, expired));
            Assert.True(tokens.UpdateTokenId("e1", 5));
            Assert.Equal(TokenValidity.Expiring, tokens.EntitlementTokensValidity);
            Assert.False(tokens.RefreshClaimsToken("other"));
            Assert.Same(tokens.GetEntitlementToken("Office"), tokens.GetEntitlementToken("site-Office"));
        }

        [Fact]
        public void SiteConfigurationIsMadeFromTheEntitlementTokens()
        {
            var tokens = new TokenProvider();
            tokens.AuthorizationData = new AuthorizationData { Tokens = new List<EntitlementToken> { EntitlementToken("e1", "Office"), EntitlementToken("e2", "Lab") } };
            var sites = new SiteStatusProvider(tokens, Fake<ICertificateProvider>.Create((m, _) => m.Name == "GetSpa" ? new SpaConfig() : null));

            sites.UpdateSiteConfig();

            Assert.Equal(new[] { "Office", "Lab" }, sites.SiteConfig.Sites.Select(s => s.Name));
            var gateway = Assert.Single(sites.SiteConfig.Sites[0].Gateways);
            Assert.Equal("gateway-1", gateway.Name);
            Assert.Equal("100.64.0.10", sites.SiteConfig.Sites[0].AllocatedIpv4);
        }

        [Fact]
        public void SiteStatusesTellLostSitesAndGatewayLogins()
        {
            var sites = new SiteStatusProvider(new TokenProvider(), Fake<ICertificateProvider>.Create((_, _) => null));
            var lost = new List<string>();
            sites.OnVpndDisconnected += lost.Add;

            sites.Sites = new Sites(new Dictionary<string, SiteStatus> { ["Office"] = new() { SiteState = SiteState.Up, GatewayName = "gateway-1" } });
            Assert.True(sites.IsLoggedInToGateway("gateway-1"));
            sites.SetAllSitesDisconnected();

            Assert.Equal(new[] { "Office" }, lost);
            Assert.False(sites.IsLoggedInToGateway("gateway-1"));
        }

        [Fact]
        public void GatewayLogicLogsInSendsNewTokensAndAsksForTokensTheGatewayRefuses()
        {
            var tokens = new TokenProvider { ClaimsToken = ClaimsToken("c1") };
            tokens.AuthorizationData = new AuthorizationData { Tokens = new List<EntitlementToken> { EntitlementToken("e1", "Office") } };
            var calls = new List<string>();
            Exception? answer = null;
            var client = Fake<IControlChannelClient>.Create((m, _) =>
            {
                if (m.Name == "get_Connection") return Connection.Connected;
                if (m.Name == "Dispose") return null;
                calls.Add(m.Name);
                var handler = new ControlChannelRequestHandler("test");
                handler.CreateRequest()(new AsyncRequestResult<bool>(answer == null, answer), m.Name);
                return handler;
            });
            var factory = Fake<IControlChannelFactory>.Create((m, _) => m.Name == "CreateControlChannelClient" ? client : null);
            var deviceClaims = Fake<IDeviceClaimsHandler>.Create((_, _) => null);
            using var gateway = new GatewayLogic("Office", "gateway-1", "test", factory, tokens, deviceClaims);

            gateway.Process(1);
            gateway.Process(2);
            Assert.True(gateway.IsConnected);

            answer = new NewClaimsTokenRequiredException("expired", null, "c1");
            tokens.ClaimsToken = ClaimsToken("c1");
            gateway.Process(3);
            gateway.Process(4);

            Assert.Equal(new[] { "BeginLogin", "BeginUpdateTokens" }, calls);
            Assert.False(gateway.IsConnected);
            Assert.Equal(TokenValidity.NeedsRefresh, tokens.ClaimsTokenValidity);
        }

        private static string Jwt(string payload) =>
            $"e30.{Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_')}.c2ln";

        private static ClaimsToken ClaimsToken(string id) => TokenParser.ParseClaimsToken(Jwt($"{{\"jti\":\"{id}\",\"username\":\"alice\"}}"));

        private static EntitlementToken EntitlementToken(string id, string site) => TokenParser.ParseEntitlementToken(Jwt(
            $"{{\"jti\":\"{id}\",\"allocatedIpv4\":\"100.64.0.10\",\"entitlements\":[],\"site\":{{\"id\":\"site-{site}\",\"name\":\"{site}\",\"connectionBrokers\":[]," +
            "\"gateways\":[{\"name\":\"gateway-1\",\"host\":\"127.0.0.1:8444\",\"vpnProtocol\":\"tls\",\"weight\":100}]}}"));

        /// <summary>An implementation of an interface that answers every call with the given function</summary>
        public class Fake<T> : DispatchProxy
        {
            private Func<MethodInfo, object?[]?, object?> _answer = (_, _) => null;

            public static T Create(Func<MethodInfo, object?[]?, object?> answer)
            {
                var proxy = DispatchProxy.Create<T, Fake<T>>();
                ((Fake<T>)(object)proxy!)._answer = answer;
                return proxy;
            }

            protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => _answer(targetMethod!, args);
        }
    }
}
