using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;
using Shared.Extensions;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Sign-in with a certificate (PKCS#12 files in DATA/certificates) and its remedies, through the program with the
    /// controller stand-in (controller.certificate.json: erin without PIN, frank with PIN 1234, untrusted)
    /// </summary>
    public class CertificateSignInJobsTests
    {
        private const string Connected = "until:[\"view\\\":\\\"Connected\"]";

        private static string[] SignIn(StandIn client, StandIn controller, params string[] calls) =>
            client.Ui(new[] { "--timeout", "40", "ready:[false,null]", "verifyUserApproval", $"setMimeUrl:[\"{controller.ProfileLink}\",false]",
                "until:[\"certificates\"]" }.Concat(calls).ToArray());

        private static void Give(StandIn client, StandIn controller, params string[] names)
        {
            Directory.CreateDirectory(Path.Combine(client.Folder, "certificates"));
            foreach (var name in names)
            {
                File.Copy(Path.Combine(controller.Folder, "certificates", name + ".p12"), Path.Combine(client.Folder, "certificates", name + ".p12"));
            }
        }

        [Fact]
        public void CertificateWithoutPinConnectsAndAnUntrustedOneIsRefused()
        {
            // with a next CA, to which the controller moves (ca* and next-ca* swapped) after a refused sign-in: the next one is refused alike
            var config = Path.Combine(StandIn.NewFolder(), "controller.json");
            File.WriteAllText(config, "{ \"nextCa\": true," + File.ReadAllText(Path.Combine(StandIn.Repo, "stubs", "controller", "controller.certificate.json")).TrimStart()[1..]);
            var controller = StandIn.Controller(config);
            using var driver = StandIn.VpnDriver(controller);
            using var client = StandIn.Client(vpnDriverPort: driver.Port);
            Give(client, controller, "erin", "untrusted");
            string Signal(string name) => $"file:[\"{Path.Combine(client.Folder, name)}\"]";

            var ui = Task.Run(() => SignIn(client, controller, "loginCertificate:[\"untrusted.p12\"]", "until:[\"errorMessage\"]", "loginCertificate:[\"erin.p12\"]", Connected,
                Signal("stored"), "logout", "next:[\"certificates\"]", "loginCertificate:[\"untrusted.p12\"]", "next:[\"errorMessage\"]", Signal("rotated"),
                "removeLoginError", "loginCertificate:[\"untrusted.p12\"]", "next:[\"errorMessage\"]"));
            client.WaitFor("Received a next CA certificate", 30);
            File.WriteAllText(Path.Combine(client.Folder, "stored"), "");
            client.WaitForCount("Sign-in with the certificate failed", 2, 30);
            controller.Dispose();
            foreach (var (from, to) in new[] { ("ca", "old-ca"), ("next-ca", "ca"), ("old-ca", "next-ca") })
                foreach (var end in new[] { ".pem", ".key.pem" })
                    File.Move(Path.Combine(controller.Folder, from + end), Path.Combine(controller.Folder, to + end));
            using var rotated = StandIn.ControllerAgain(controller, config);
            File.WriteAllText(Path.Combine(client.Folder, "rotated"), "");

            var output = ui.Result;
            Assert.Contains(output, l => l.Contains("\"errorMessage\":\"Sign-in with the certificate failed."));
            Assert.Contains("\"errorMessage\":\"Sign-in with the certificate failed.", output.Last(l => l.Contains("errorMessage")));
            driver.WaitFor("session for 'erin'", 5);
        }

        [Fact]
        public void PinCertificateAsksForThePinAndConnectsWithTheRightOne()
        {
            using var controller = StandIn.Controller("controller.certificate.json");
            using var driver = StandIn.VpnDriver(controller);
            using var client = StandIn.Client(vpnDriverPort: driver.Port);
            Give(client, controller, "frank");

            var output = SignIn(client, controller, "loginCertificate:[\"frank.p12\"]", "until:[\"showPinUi\\\":true\"]", "loginCertificatePinCancel",
                "next:[\"showPinUi\\\":false\"]", "loginCertificate:[\"frank.p12\"]", "next:[\"showPinUi\\\":true\"]",
                "loginCertificatePin:[\"0000\"]", "until:[\"errorMessage\"]", "loginCertificatePin:[\"1234\"]", Connected);

            Assert.Contains(output, l => l.Contains("\"errorMessage\":\"The PIN of the certificate is not valid."));
            driver.WaitFor("session for 'frank'", 5);
        }

        [Fact]
        public void RefreshListsACertificateAddedToTheFolder()
        {
            using var controller = StandIn.Controller("controller.certificate.json");
            using var client = StandIn.Client();
            Give(client, controller, "frank");

            var ui = Task.Run(() => SignIn(client, controller, "sleep:[2]", "loginCertificateRefresh", "until:[\"erin.p12\"]"));
            client.WaitFor("Request new input for 'CertificateLoginAction'", 30);
            Give(client, controller, "erin");

            Assert.Contains("\"certificates\":[{\"id\":\"frank.p12\",\"name\":\"frank\"},{\"id\":\"erin.p12\",\"name\":\"erin\"}]", ui.Result.Last());
        }

        [Theory]
        [InlineData("erin", "enterPasswordCertificate", "respondEnterPasswordCertificate:[\"remedy-1\"]", "renewCertificate", "respondRenewCertificate:[\"renew-certificate\"]")]
        // the renewal after the remedy signs with the PIN it is given: a wrong one is refused
        [InlineData("frank", "enterPasswordCertificatePin", "respondEnterPasswordCertificate:[\"remedy-1\",\"1234\"]", "renewCertificatePin", "respondRenewCertificatePin:[\"renew-certificate-pin\",\"0000\"]",
            "next:[\"The PIN of the certificate is not valid.\"]", "respondRenewCertificatePin:[\"renew-certificate-pin\",\"1234\"]")]
        public void RemediesAreClearedAndTheSessionStaysConnected(string user, string enterPassword, string respondEnterPassword, string renew, params string[] respondRenew)
        {
            using var controller = StandIn.Controller("controller.certificate.json");
            using var driver = StandIn.VpnDriver(controller);
            using var client = StandIn.Client(vpnDriverPort: driver.Port);
            Give(client, controller, user);
            var noActions = "next:[\"userActions\\\":[]\"]";

            var pin = user == "frank" ? new[] { "until:[\"showPinUi\\\":true\"]", "loginCertificatePin:[\"1234\"]" } : [];

            var ui = Task.Run(() => SignIn(client, controller, new[] { $"loginCertificate:[\"{user}.p12\"]" }.Concat(pin).Concat(new[] { Connected,
                $"until:[\"{enterPassword}\"]", respondEnterPassword, noActions, $"until:[\"{renew}\\\"\"]" }).Concat(respondRenew).Concat(new[] { noActions, Connected }).ToArray()));
            driver.WaitFor("login -> true", 30);
            driver.Command("push Office {\"method\":\"password-authentication\",\"params\":{\"message\":\"Confirm\",\"actionIdentifier\":\"remedy-1\"," +
                           "\"claimSuffix\":\"step-up\",\"providerId\":\"6443cde0-43d6-6ed1-b6d2-bcefff0da2d9\"}}");
            client.WaitFor("RemoveRequest 'EnterPasswordCertificate", 30);
            driver.PushTokenRenewal(client);

            var output = ui.Result;
            Assert.Contains("\"view\":\"Connected\"", output.Last());
            Assert.Contains("\"userActions\":[]", output.Last());
        }

        [Theory]
        [InlineData("true", "renewCertificate\\\"", "respondRenewCertificate:[\"renew-certificate\"]")]
        [InlineData("false", "renewCertificatePin", "respondRenewCertificatePin:[\"renew-certificate-pin\",\"0000\"]", "next:[\"errorMessage\"]",
            "respondRenewCertificatePin:[\"renew-certificate-pin\",\"1234\"]")]
        public void WithPinCachingTheNextSignInDoesNotAskForThePinWithoutItAWrongPinIsAskedAgain(string caching, string renew, params string[] respond)
        {
            using var controller = StandIn.Controller("controller.certificate.json");
            using var driver = StandIn.VpnDriver(controller);
            using var client = StandIn.Client(vpnDriverPort: driver.Port);
            Give(client, controller, "frank");

            // the renewal may come before a logic tick shows "Connected" (it then closes the tunnel until renewed): no Connected before it
            var ui = Task.Run(() => SignIn(client, controller, new[] { $"setPinCaching:[{caching}]", "loginCertificate:[\"frank.p12\"]",
                "until:[\"showPinUi\\\":true\"]", "loginCertificatePin:[\"1234\"]", $"until:[\"{renew}\"]" }
                .Concat(respond).Concat(new[] { "next:[\"userActions\\\":[]\"]", Connected }).ToArray()));
            driver.WaitFor("login -> true", 30);
            driver.PushTokenRenewal(client);

            var output = ui.Result;
            Assert.Contains("reply setPinCaching true", output);
            Assert.Equal(caching == "false", output.Any(l => l.Contains("renewCertificatePin")));
            Assert.Equal(caching == "false", output.Any(l => l.Contains("\"errorMessage\":\"The PIN of the certificate is not valid.")));
            Assert.Contains("\"userActions\":[]", output.Last());
        }

        [Fact]
        public void ACachedPinIsUsedInsteadOfAskingForIt()
        {
            var provider = new CertificateProvider { Name = "certs", SecureCertificate = new SecureCertificate { Id = "rule", Purpose = SecureCertificatePurpose.SmartCardReader } };
            var handler = new CertificateHandler(provider, true);
            Assert.IsType<RenewCertificatePinAction>(handler.CreateRenewAction());

            provider.SecureCertificate.StoreCertificatePin("1234".ToSecureString());

            Assert.IsType<RenewCertificateAction>(handler.CreateRenewAction());
            Assert.IsType<EnterPasswordCertificateAction>(handler.CreateEnterPasswordAction("id", "message", null, null));
            // a cached PIN that does not sign is dropped by the renewal: the next one asks for the PIN
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => handler.RenewTokenAsync(() => Task.CompletedTask).GetAwaiter().GetResult());
            Assert.IsType<RenewCertificatePinAction>(handler.CreateRenewAction());
            provider.SecureCertificate.RemoveCertificatePin();
        }

        [Fact]
        public void CertificatesAreSortedByPriorityThenKeptInOrder()
        {
            var certificates = new[] { "a", "b", "c", "d" }.Select(name => new SecureCertificate { Id = name, Name = name }).ToList();
            var priorities = new List<CertificatePrioritiesContract> { new() { Name = "C", Priority = 1 }, new() { Name = "b", Priority = 2 } };

            Assert.Equal("c b a d", string.Join(" ", certificates.SortCertificates(priorities).Select(c => c.Name)));
            Assert.Equal("c", certificates.GetFirstPrioritizedCertificate(priorities).Name);
            Assert.Null(certificates.GetFirstPrioritizedCertificate([]));
        }
    }
}
