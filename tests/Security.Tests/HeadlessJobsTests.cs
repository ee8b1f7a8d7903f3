using System.Text.Json;
using Shared.Client.App.Platform;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;

namespace Security.Tests
{
    public class HeadlessJobsTests
    {
        /// <summary>send-config parameters: the profile link, then names and values</summary>
        private static string Config(string link, params string[] more) =>
            JsonSerializer.Serialize(more.Chunk(2).Select(p => KeyValuePair.Create(p[0], p[1])).Append(KeyValuePair.Create("profileLink", link)).ToDictionary());

        private static string WaitForStatus(StandIn client, string text)
        {
            for (var i = 0; i < 40; i++, Thread.Sleep(500))
            {
                var status = client.Configurator("get-status", "{\"showDetails\":true}");
                if (status.Contains(text)) return status;
            }
            throw new TimeoutException($"'{text}' not in status: {client.Configurator("get-status")}");
        }

        [Fact]
        public void CredentialsSignInEndsConnectedAndLogoutAndRemoveConfigEndTheSession()
        {
            using var controller = StandIn.Controller("controller.headless.json");
            using var driver = StandIn.VpnDriver(controller);
            using var client = StandIn.Headless(vpnDriverPort: driver.Port);

            Assert.Contains("\"success\":true", client.Configurator("send-config", Config(controller.ProfileLink, "username", "alice", "password", "alice-password")));
            client.WaitFor("Logged in to the gateway", 30);
            Assert.Contains("\"siteDetails\":[{\"name\":\"Office\",\"connected\":true,\"gateway\":\"gateway-1\",\"entitlements\":[\"Intranet\"]}]",
                WaitForStatus(client, "\"connected\":true"));

            Assert.Contains("\"result\":null", client.Configurator("logout"));
            client.WaitFor("NewLogicState 'disconnecting'", 30);
            // The service signs in again by itself; a sign-in under way when the configuration goes keeps its error
            client.WaitForCount("Logged in to the gateway", 2, 30);

            Assert.Contains("Configuration removed.", client.Configurator("remove-config"));
            client.WaitFor("Removing session profile", 30);
            Assert.Contains("{\"status\":\"Waiting for configuration\"}", WaitForStatus(client, "{\"status\":\"Waiting for configuration\"}"));
            Assert.Contains("\"result\":{\"logLevel\":\"Debug\"}", client.Configurator("get-config"));
        }

        [Fact]
        public void CertificateSignInEndsConnected()
        {
            using var controller = StandIn.Controller("controller.headless.json");
            using var driver = StandIn.VpnDriver(controller);
            using var client = StandIn.Headless(vpnDriverPort: driver.Port);
            var path = Path.Combine(controller.Folder, "certificates", "erin.p12");

            Assert.Contains("erin\\u0027 stored.", client.Configurator("send-config",
                Config(controller.ProfileLink.Replace("idp=local", "idp=cert"), "authenticationCertificatePath", path, "authenticationCertificatePassword", "1234")));

            client.WaitFor("Logged in to the gateway", 30);
            WaitForStatus(client, "\"connected\":true");
            Assert.Contains("\"authenticationCertificateName\":\"erin\"", client.Configurator("get-config"));
        }

        [Fact]
        public void SamlLinkGivesNotSupportedError()
        {
            using var controller = StandIn.Controller("controller.headless.json");
            using var client = StandIn.Headless();

            client.Configurator("send-config", Config(controller.ProfileLink.Replace("idp=local", "idp=saml")));

            client.WaitFor("Identity provider is not supported", 20);
            WaitForStatus(client, "\"errors\":[\"Identity provider is not supported\"]");
        }

        [Fact]
        public void WrongPasswordGivesErrorAndRetriesAndReloadRetriesAtOnce()
        {
            using var controller = StandIn.Controller("controller.headless.json");
            using var client = StandIn.Headless();
            int Attempts() => client.Output.Count(l => l.Contains("Controller request post:/authentication"));

            client.Configurator("send-config", Config(controller.ProfileLink, "username", "alice", "password", "wrong"));

            WaitForStatus(client, "Sign-in failed. Please check your username and password.");
            for (var i = 0; i < 100 && Attempts() < 2; i++) Thread.Sleep(100);
            var attempts = Attempts();
            Assert.True(attempts >= 2);
            Assert.Contains("\"result\":{\"success\":true}", client.Configurator("request-reload"));
            for (var i = 0; i < 150 && Attempts() == attempts; i++) Thread.Sleep(100);
            Assert.True(Attempts() > attempts);
        }

        [Fact]
        public void GetConfigHidesThePasswordAndIsKeptOverRestart()
        {
            var data = StandIn.NewFolder();
            using (var first = StandIn.Headless(data))
            {
                Assert.Contains("\"result\":{\"status\":\"Waiting for configuration\"}", first.Configurator("get-status"));
                first.Configurator("send-config", Config("https://127.0.0.1:1/?idp=local", "username", "alice", "password", "secret-password"));
            }

            using var client = StandIn.Headless(data);
            var config = client.Configurator("get-config");
            Assert.Contains("{\"profileLink\":\"https://127.0.0.1:1/?idp=local\",\"username\":\"alice\",", config);
            Assert.DoesNotContain("secret-password", config);
        }

        [Fact]
        public void ConfigureParserRejectsWhatItCannotApply()
        {
            var folder = StandIn.NewFolder();
            var manager = new FileConfiguratorManager(new FileSettingsManager(folder, true), new FileSecureStorage(folder));
            var parser = new ConfigureParser(manager, null);

            Assert.Equal("No configuration parameters given.", Assert.Single(parser.ParseConfigureParams(new ConfigurationContract())).Response);
            Assert.StartsWith("Invalid log level", Assert.Single(parser.ParseConfigureParams(new ConfigurationContract { LogLevel = "loud" })).Response);
            var results = parser.ParseConfigureParams(new ConfigurationContract { ProfileLink = "no link", Username = "alice" });
            Assert.Equal(new[] { "Invalid profile link.", "Both username and password are required." }, results.Select(r => r.Response));
            Assert.All(results, r => Assert.False(r.Success));
            Assert.StartsWith("Failed to store authentication certificate", parser.ParseConfigureParams(
                new ConfigurationContract { AuthenticationCertificatePath = Path.Combine(folder, "none.p12") }).Single().Response);
            Assert.Null(manager.ControllerUrl);
            Assert.Null(manager.GetCredentials());
        }
    }
}
