using System.Security.Cryptography;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.FIDO2;

namespace Security.Tests
{
    /// <summary>The controller stand-in with a user per second factor, the VPN driver stand-in and a data folder with the profile</summary>
    public sealed class MfaStandIns : IDisposable
    {
        public readonly StandIn Controller = StandIn.Controller("controller.mfa-test.json");
        public readonly StandIn VpnDriver;
        private readonly string _profile = StandIn.NewFolder();

        public MfaStandIns()
        {
            VpnDriver = StandIn.VpnDriver(Controller);
            using var client = StandIn.Client(dataFolder: _profile, vpnDriverPort: VpnDriver.Port);
            client.Ui("--wait", "0", "ready:[false,null]", "verifyUserApproval", $"setMimeUrl:[\"{Controller.ProfileLink}\",false]");
        }

        /// <summary>The program on a copy of the data folder with the profile; its security key has a key file of its own and the PIN, if given</summary>
        public StandIn Client(string? pin = null)
        {
            var data = StandIn.NewFolder();
            foreach (var file in Directory.GetFiles(_profile).Where(f => !f.EndsWith(".log")))
                File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
            var environment = new Dictionary<string, string> { ["SHIMFIDO2_KEY_FILE"] = Path.Combine(data, "fido2-key.pem") };
            if (pin != null) environment["SHIMFIDO2_PIN"] = pin;
            return StandIn.Client(environment, data, VpnDriver.Port);
        }

        public void Dispose()
        {
            VpnDriver.Dispose();
            Controller.Dispose();
        }
    }

    public class MfaJobsTests(MfaStandIns standIns) : IClassFixture<MfaStandIns>
    {
        private const string Connected = "next:[\"\\\"view\\\":\\\"Connected\\\"\"]";
        private const string Cleared = "next:[\"\\\"userActions\\\":[]\"]";
        private const string InvalidPin = "The PIN of the security key is not valid.";

        private static string Next(string text) => $"next:[{JsonSerializer.Serialize(text)}]";

        private static string LastModel(string[] output) => output.Last(l => l.StartsWith("notify setModel "));

        private static string[] SignIn(string user) => new[] { "--wait", "0", "ready:[false,null]", Next("\"type\":\"credentials\""),
            $"loginCredentials:[\"{user}\",\"{user}-password\",false,false]", Next("\"type\":\"onBoardingOtp\"") };

        /// <summary>The TOTP code (RFC 6238) of the users' secret JBSWY3DPEHPK3PXP, stepsBack 30 s steps ago</summary>
        private static string Code(int stepsBack = 0)
        {
            var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 - stepsBack);
            Array.Reverse(counter);
            var hash = HMACSHA1.HashData(new byte[] { 72, 101, 108, 108, 111, 33, 222, 173, 190, 239 }, counter);
            var offset = hash[^1] & 0x0f;
            return ((((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3]) % 1_000_000).ToString("D6");
        }

        /// <summary>Approves the next pushes of the user from the controller's command line, each once it waits</summary>
        private Task Approve(string user, int pushes = 1)
        {
            var text = $"push for '{user}' waits";
            var seen = standIns.Controller.Output.Count(l => l.Contains(text));
            return Task.Run(() =>
            {
                for (var push = 1; push <= pushes; push++)
                {
                    standIns.Controller.WaitForCount(text, seen + push, 30);
                    standIns.Controller.Command("approve " + user);
                }
            });
        }

        /// <summary>The gateway asks for MFA once the client's session is up</summary>
        private void PushRemedy(string id)
        {
            var logins = standIns.VpnDriver.Output.Count(l => l.Contains("login -> true"));
            var provider = new Guid(MD5.HashData(System.Text.Encoding.UTF8.GetBytes("provider:local")));
            Task.Run(() =>
            {
                standIns.VpnDriver.WaitForCount("login -> true", logins + 1, 30);
                standIns.VpnDriver.Command($"push Office {{\"id\":9,\"method\":\"otp-authentication\",\"params\":{{\"message\":\"MFA {id}\"," +
                                          $"\"actionIdentifier\":\"{id}\",\"claimSuffix\":\"mfa-{id}\",\"providerId\":\"{provider}\"}}}}");
            });
        }

        [Fact]
        public void EnrolmentByCodeRefusesAnOldCodeAndConnectsWithTheLastStepsCode()
        {
            using var client = standIns.Client();
            while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 30 >= 20) Thread.Sleep(200); // the codes' step must not pass before the controller checks them

            var output = client.Ui(SignIn("carol").Concat(new[] { $"loginMfaCode:[\"{Code(2)}\"]", Next("errorMessage"),
                $"loginMfaCode:[\"{Code(1)}\"]", Connected }).ToArray());

            Assert.Contains(output, l => l.Contains("\"secret\":\"JBSWY3DPEHPK3PXP\""));
            Assert.Contains(output, l => l.Contains("\"errorMessage\":\"The one-time password is not valid.\""));
            Assert.Contains("\"view\":\"Connected\"", LastModel(output));
        }

        [Fact]
        public void EnrolmentByApprovedPushConnects()
        {
            using var client = standIns.Client();
            var approval = Approve("paula");

            var output = client.Ui(SignIn("paula").Concat(new[] { "loginMfaPush", Connected }).ToArray());

            approval.Wait();
            Assert.Contains(output, l => l.Contains("\"push\":true"));
            Assert.Contains("\"view\":\"Connected\"", LastModel(output));
        }

        [Fact]
        public void EnrolmentByPushThatTimesOutGivesTheMessage()
        {
            using var client = standIns.Client();

            var output = client.Ui(SignIn("pete").Concat(new[] { "loginMfaPush", Next("errorMessage") }).ToArray());

            Assert.Contains("\"errorMessage\":\"The additional authentication failed.\"", LastModel(output));
            standIns.Controller.WaitFor("push for 'pete' timed out", 1);
        }

        [Fact]
        public void EnrolmentByFido2RegistersTheSecurityKey()
        {
            using var client = standIns.Client();

            var output = client.Ui(SignIn("fred").Concat(new[] { "loginMfaFido2", Connected }).ToArray());

            Assert.Contains("\"view\":\"Connected\"", LastModel(output));
            standIns.Controller.WaitFor("FIDO2 credential of 'fred' registered", 1);
        }

        [Fact]
        public void EnrolmentByFido2AsksForThePinOfTheSecurityKey()
        {
            using var client = standIns.Client(pin: "1234");

            var output = client.Ui(SignIn("fiona").Concat(new[] { "loginMfaFido2", Next("\"fido2PinRequired\":true"), "loginMfaFido2Pin:[\"1234\"]", Connected }).ToArray());

            Assert.Contains("\"view\":\"Connected\"", LastModel(output));
            standIns.Controller.WaitFor("FIDO2 credential of 'fiona' registered", 1);
        }

        [Fact]
        public void CancelLoginDuringEnrolmentGoesBackToTheCredentials()
        {
            using var client = standIns.Client();

            var output = client.Ui(SignIn("carol").Concat(new[] { "cancelLogin", Next("\"type\":\"credentials\"") }).ToArray());

            Assert.Contains("reply cancelLogin true", output);
            Assert.Contains("\"view\":\"Login\"", LastModel(output));
        }

        [Fact]
        public void RemedyByCodeIsClearedAndTheSessionStaysConnected()
        {
            using var client = standIns.Client();
            PushRemedy("m1");

            var output = client.Ui(SignIn("tom").Concat(new[] { $"loginMfaCode:[\"{Code()}\"]", Connected, Next("\"mfaCode\""),
                $"respondMfaCode:[\"m1\",\"{Code()}\"]", Cleared }).ToArray());

            Assert.Contains("\"view\":\"Connected\"", LastModel(output));
            Assert.Contains("\"userActions\":[]", LastModel(output));
        }

        [Fact]
        public void RemedyByPushIsClearedOnceApproved()
        {
            using var client = standIns.Client();
            var approval = Approve("paula", pushes: 2);
            PushRemedy("p1");

            var output = client.Ui(SignIn("paula").Concat(new[] { "loginMfaPush", Connected, Next("\"mfaPush\""), "respondMfaPush:[\"p1\"]", Cleared }).ToArray());

            approval.Wait();
            Assert.Contains("\"view\":\"Connected\"", LastModel(output));
            Assert.Contains("\"userActions\":[]", LastModel(output));
        }

        [Fact]
        public void RemedyByFido2WithPinIsClearedByTheAssertion()
        {
            using var client = standIns.Client(pin: "4321");
            PushRemedy("f1");

            // a wrong PIN at enrolment and in the remedy; the remedy's answer without a PIN runs the assertion, as its activation does
            var output = client.Ui(SignIn("flora").Concat(new[] { "loginMfaFido2", Next("\"fido2PinRequired\":true"), "loginMfaFido2Pin:[\"0000\"]", Next(InvalidPin),
                "loginMfaFido2Pin:[\"4321\"]", Connected, Next("\"mfaFido2\""), "respondMfaFido2:[\"f1\"]", Next("\"mfaFido2Pin\""),
                "respondMfaFido2Pin:[\"f1\",\"1111\"]", Next(InvalidPin), "respondMfaFido2Pin:[\"f1\",\"4321\"]", Cleared }).ToArray());

            Assert.Contains("\"view\":\"Connected\"", LastModel(output));
            // the refusal comes with the prompt that asks for the PIN again, and not once the next PIN is given
            Assert.All(output.Where(l => l.Contains(InvalidPin)), l => Assert.Matches(
                "not valid\\.\",(\"loginInProgress\":false,\"showPinUi\":false,)?\"otp\":\\{\"push\":false,\"fido2\":true,\"fido2PinRequired\":true", l));
            standIns.Controller.WaitFor("FIDO2 assertion of 'flora' verified", 1);
        }

        [Fact]
        public void DeactivatingAndActivatingAPushRemedyKeepsTheOnePushWaiting()
        {
            using var client = standIns.Client();
            var before = standIns.Controller.Output.Count(l => l.Contains("push for 'paula' waits"));
            var approval = Approve("paula").ContinueWith(_ =>
            {
                // the remedy's push once the UI activated it again
                var log = Path.Combine(client.Folder, "client.log");
                for (var i = 0; i < 300 && File.ReadLines(log).Count(l => l.Contains(": activateUserAction with id: p2")) < 2; i++) Thread.Sleep(100);
                standIns.Controller.WaitForCount("push for 'paula' waits", before + 2, 30);
                Thread.Sleep(500);
                standIns.Controller.Command("approve paula");
            });
            PushRemedy("p2");

            var output = client.Ui(SignIn("paula").Concat(new[] { "loginMfaPush", Connected, Next("\"mfaPush\""),
                "activateUserAction:[\"p2\"]", "deactivateUserAction:[\"p2\"]", "activateUserAction:[\"p2\"]", Cleared }).ToArray());

            approval.Wait();
            Assert.Contains("\"userActions\":[]", LastModel(output));
            Assert.Equal(before + 2, standIns.Controller.Output.Count(l => l.Contains("push for 'paula' waits")));
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void SeedsAreMadeFromTheControllersAnswerAndRejectionsNameTheFactor()
        {
            var toSeed = typeof(ControllerOtp).Assembly.GetType("Shared.Client.Logic.Components.Controller.OtpSeedContractExtension")!.GetMethod("ToSeed", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
            object Seed(OtpInitializationResponseContract contract) => toSeed.Invoke(null, new object[] { contract })!;

            Assert.Equal(7, Assert.IsType<PushOtp>(Seed(new() { Type = "Push", Timeout = 7 })).Timeout);
            var fido2 = Assert.IsType<FIDO2Otp>(Seed(new() { Type = "Fido2", Challenge = "{}", IsRegistrationFlow = true }));
            Assert.True(fido2.IsRegistrationFlow && fido2.Challenge == "{}");
            Assert.IsType<SecretOtp>(Seed(new() { Type = "Secret", Secret = "S" }));
            Assert.IsType<NoSeed>(Seed(new() { Type = "Registered" }));

            Assert.Equal("The additional authentication failed.", ControllerOtp.GetOtpErrorMessage(true, false, true));
            Assert.Equal("This security key is not registered.", ControllerOtp.GetOtpErrorMessage(false, true, true));
            Assert.Equal("An internal error occurred.", ControllerOtp.GetOtpErrorMessage(true, false, false));
        }

        private sealed class Authenticator(Fido2ErrorCode code) : IFido2Communication
        {
            public string? Request;

            public Task<Fido2Result> RegisterAsync(string request, CancellationToken token) => Answer(request);

            public Task<Fido2Result> AuthenticateAsync(string request, CancellationToken token) => Answer(request);

            private Task<Fido2Result> Answer(string request)
            {
                Request = request;
                return Task.FromResult(new Fido2Result { Response = code == Fido2ErrorCode.NoError ? "{\"id\":\"c\"}" : null, Error = new Fido2Error(code) });
            }

            public bool IsNull() => false;
        }

        private static async Task<Fido2Handler> Run(IFido2Communication authenticator, string? pin = null)
        {
            var handler = new Fido2Handler(authenticator);
            var done = new TaskCompletionSource();
            handler.OnStateChangeAsync += () =>
            {
                if (handler.Status != Fido2Status.WaitingForAuthenticator) done.TrySetResult();
                return Task.CompletedTask;
            };
            handler.Pin = pin;
            await handler.InitiateAsync(new FIDO2Otp("{\"challenge\":\"q83v\"}", false));
            await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
            return handler;
        }

        [Fact]
        public async Task Fido2ResultsAndErrorsOfTheAuthenticatorBecomeStatesAndMessages()
        {
            var good = new Authenticator(Fido2ErrorCode.NoError);
            var success = await Run(good, "1234");
            Assert.Equal((Fido2Status.Success, "{\"id\":\"c\"}"), (success.Status, success.Result));
            Assert.Equal("{\"challenge\":\"{\\u0022challenge\\u0022:\\u0022q83v\\u0022}\",\"pin\":\"1234\"}", good.Request);

            Assert.Equal(Fido2Status.PinRequired, (await Run(new Authenticator(Fido2ErrorCode.FidoErrPinRequired))).Status);
            var wrongPin = await Run(new Authenticator(Fido2ErrorCode.FidoErrPinInvalid), "0000");
            Assert.Equal((Fido2Status.PinRequired, InvalidPin, null), (wrongPin.Status, wrongPin.Error.message, wrongPin.Pin));
            (Fido2Status, string?)? retried = null;
            wrongPin.OnStateChangeAsync += () => { retried ??= (wrongPin.Status, wrongPin.Error.message); return Task.CompletedTask; };
            wrongPin.Pin = "1234"; // runs again, without the last run's error
            Assert.Equal((Fido2Status.WaitingForAuthenticator, null), retried);
            Assert.Equal("This security key is not registered.", (await Run(new Authenticator(Fido2ErrorCode.FidoErrNoCredentials))).Error.message);
            Assert.Equal("The security key operation was cancelled.", (await Run(new Authenticator(Fido2ErrorCode.FidoErrActionTimeout))).Error.message);
            var unsupported = await Run(new Fido2NullCommunication());
            Assert.Equal((Fido2Status.Error, true), (unsupported.Status, unsupported.Error.notSupported));
        }
    }
}
