using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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

        private static string WaitForStatus(StandIn client, string text, string? parameters = null)
        {
            for (var i = 0; i < 60; i++, Thread.Sleep(250))
            {
                var status = client.Configurator("get-status", parameters);
                if (status.Contains(text)) return status;
            }
            throw new TimeoutException($"'{text}' not in status: {client.Configurator("get-status")}");
        }

        [Fact]
        public void CredentialsSignInEndsConnectedWithSiteDetails()
        {
            using var controller = StandIn.Controller("controller.headless.json");
            using var driver = StandIn.VpnDriver(controller);
            using var client = StandIn.Headless(vpnDriverPort: driver.Port);

            Assert.Contains("\"success\":true", client.Configurator("send-config", Config(controller.ProfileLink, "username", "alice", "password", "alice-password")));

            var status = WaitForStatus(client, "\"siteDetails\"", "{\"showDetails\":true}");
            Assert.Contains("\"name\":\"Office\"", status);
            Assert.Contains("Intranet", status);
        }

        [Fact]
        public void CertificateIsStoredAndSignsIn()
        {
            const string name = "headless-user";
            var path = Path.Combine(StandIn.NewFolder(), "user.p12");
            using (var rsa = RSA.Create(2048))
            using (var certificate = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                       .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
            {
                File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, "p12"));
            }
            using var controller = StandIn.Controller("controller.headless.json");
            using var client = StandIn.Headless();
            var link = controller.ProfileLink.Replace("idp=local", "idp=cert");

            Assert.Contains("cannot be read", client.Configurator("send-config", Config(link, "authenticationCertificatePath", path, "authenticationCertificatePassword", "wrong")));
            Assert.Contains($"{name}\\u0027 stored.", client.Configurator("send-config", Config(link, "authenticationCertificatePath", path, "authenticationCertificatePassword", "p12")));

            Assert.Contains($"\"authenticationCertificateName\":\"{name}\"", client.Configurator("get-config"));
            client.WaitFor($"Signed authentication data with [SecureCertificate: '{name}'", 15);
        }

        [Fact]
        public void SamlLinkGivesNotSupportedError()
        {
            using var controller = StandIn.Controller("controller.headless.json");
            using var client = StandIn.Headless();

            client.Configurator("send-config", Config(controller.ProfileLink.Replace("idp=local", "idp=saml")));

            WaitForStatus(client, "\"errors\":[\"Identity provider is not supported\"]");
        }

        [Fact]
        public void WrongPasswordGivesErrorAndRetries()
        {
            using var controller = StandIn.Controller("controller.headless.json");
            using var client = StandIn.Headless();

            client.Configurator("send-config", Config(controller.ProfileLink, "username", "alice", "password", "wrong"));

            WaitForStatus(client, "Sign-in failed. Please check your username and password.");
            for (var i = 0; i < 40 && client.Output.Count(l => l.Contains("Controller request post:/authentication")) < 2; i++) Thread.Sleep(250);
            Assert.True(client.Output.Count(l => l.Contains("Controller request post:/authentication")) >= 2);
        }

        [Fact]
        public void GetConfigHidesThePasswordAndIsKeptOverRestart()
        {
            var data = StandIn.NewFolder();
            using (var first = StandIn.Headless(data))
            {
                Assert.Contains("\"status\":\"Waiting for configuration\"", first.Configurator("get-status"));
                first.Configurator("send-config", Config("https://127.0.0.1:1/?idp=local", "username", "alice", "password", "secret-password", "logLevel", "Debug"));
            }

            using var client = StandIn.Headless(data);
            var config = client.Configurator("get-config");
            Assert.Contains("\"profileLink\":\"https://127.0.0.1:1/?idp=local\"", config);
            Assert.Contains("\"username\":\"alice\"", config);
            Assert.DoesNotContain("secret-password", config);
        }

        [Fact]
        public void ReloadLogoutAndRemoveConfigEmptyTheConfiguration()
        {
            using var controller = StandIn.Controller("controller.headless.json");
            using var client = StandIn.Headless();
            client.Configurator("send-config", Config(controller.ProfileLink, "username", "alice", "password", "wrong"));
            WaitForStatus(client, "Sign-in failed");

            Assert.Contains("\"result\":{\"success\":true}", client.Configurator("request-reload"));
            Assert.Contains("\"result\":null", client.Configurator("logout"));
            Assert.Contains("Configuration removed.", client.Configurator("remove-config"));

            client.WaitFor("Removing session profile", 10);
            Assert.Contains("\"result\":{\"logLevel\":\"Debug\"}", client.Configurator("get-config"));
            Assert.Contains("\"result\":{\"status\":\"Waiting for configuration\"}", WaitForStatus(client, "Waiting for configuration\"}"));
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
