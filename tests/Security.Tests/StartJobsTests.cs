using Shared.Client.App.Platform;
using Shared.Client.DeviceClaims.Implementations;

namespace Security.Tests
{
    public class StartJobsTests
    {
        private const string Settings = "\"autoStart\":true,\"autoSaml\":true,\"pinCaching\":true";

        private static string LastModel(string[] output) => output.Last(l => l.StartsWith("notify setModel "));

        [Fact]
        public void ReadyGivesTheFirstModel()
        {
            using var client = StandIn.Client();

            var output = client.Ui("--wait", "1", "ready:[false,null]");

            Assert.Contains(output, l => l.StartsWith("notify setModel ") && l.Contains("\"view\":\"Setup\""));
            Assert.Contains("reply ready null", output);
        }

        [Fact]
        public void SettingsAreStoredShownAndKeptOverARestart()
        {
            var folder = StandIn.NewFolder();
            using (var client = StandIn.Client(dataFolder: folder))
            {
                var output = client.Ui("ready:[false,null]", "verifyUserApproval", "setAutoStart:[true]", "setAutoSaml:[true]",
                    "setPinCaching:[true]", "setNoIntroMessage", "systemInformation:[\"de-DE\",\"Linux\",\"d1\",{\"name\":\"Firefox\"},\"h1\"]", "quit");

                Assert.Equal(5, output.Count(l => l.StartsWith("reply ") && l.EndsWith(" true")));
                Assert.Contains(Settings + ",\"noIntroMessage\":true", LastModel(output));
                Assert.Contains("reply quit null", output);
                Assert.True(client.HasExited);
            }

            using var restarted = StandIn.Client(dataFolder: folder);
            var model = LastModel(restarted.Ui("--wait", "0", "ready:[false,null]"));
            Assert.Contains(Settings, model);
            Assert.Contains("\"userApproval\":true", model);
        }

        [Fact]
        public void SetLocaleSwitchesMessagesAndFallsBackToEnglish()
        {
            using var client = StandIn.Client();

            var output = client.Ui("--wait", "0", "validateUrl:[\"x y\"]", "setLocale:[\"de-DE\"]", "validateUrl:[\"x y\"]",
                "setLocale:[\"fr\"]", "validateUrl:[\"x y\"]");

            var errors = output.Where(l => l.StartsWith("error validateUrl ")).ToArray();
            Assert.Equal(3, errors.Length);
            Assert.Contains("The profile link is not valid.", errors[0]);
            Assert.Contains("Der Profil-Link ist ungültig.", errors[1]);
            Assert.Equal(errors[0], errors[2]);
        }

        [Fact]
        public void LoginErrorInTheModelFollowsTheLocaleAndIsRemoved()
        {
            var starting = Task.Run(() => StandIn.Controller());
            using var client = StandIn.Client();
            using var controller = starting.Result;

            var output = client.Ui("--wait", "0", "ready:[false,null]", "verifyUserApproval", $"setMimeUrl:[\"{controller.ProfileLink}\",false]",
                "until:[\"\\\"credentials\\\"\"]", "portalBannerShown", "setLocale:[\"de\"]", "loginCredentials:[\"alice\",\"wrong\"]",
                "until:[\"errorMessage\"]", "removeLoginError");

            Assert.Contains(output, l => l.StartsWith("notify setModel ") && l.Contains("\"errorMessage\":\"Anmeldung fehlgeschlagen."));
            Assert.DoesNotContain("errorMessage", LastModel(output));
            Assert.Contains("\"portalBannerShown\":true", LastModel(output));
            Assert.Contains("reply removeLoginError true", output);
        }

        [Fact]
        public void OnlyOneUiWithTheRightTokenIsServedAndItMayReconnect()
        {
            using var client = StandIn.Client();
            Assert.Equal(new[] { "http 403" }, StandIn.Ui(client.Port, "wrong", "ready"));

            var first = Task.Run(() => client.Ui("--wait", "3", "ready:[false,null]"));
            client.WaitFor("UI has connected", 10);
            Assert.DoesNotContain("reply ready null", client.Ui("--timeout", "2", "ready:[false,null]"));
            client.WaitFor("Rejected incoming UI connection", 5);

            Assert.Contains("reply ready null", first.Result);
            Assert.Contains("reply ready null", client.Ui("--wait", "0", "ready:[false,null]"));
        }

        [Fact]
        public void PlatformPartsKeepTheirStateInTheDataFolder()
        {
            var folder = StandIn.NewFolder();
            new FileSecureStorage(folder).StoreCaCertificate("host", "ca");

            Assert.Equal("ca", new FileSecureStorage(folder).FetchCaCertificate("host", false));
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(folder, "secure.json")));
            Assert.Equal(new LinuxSystemInformationProvider(folder).DeviceInfo.DeviceId, new LinuxSystemInformationProvider(folder).DeviceInfo.DeviceId);
        }
    }
}
