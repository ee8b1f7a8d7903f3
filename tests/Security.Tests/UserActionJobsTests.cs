using System.IO.Compression;
using Shared.Client.App.Platform;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Security.Tests
{
    public class UserActionJobsTests
    {
        private static string Until(string text) => $"until:[{System.Text.Json.JsonSerializer.Serialize(text)}]";

        private static string[] SignIn(StandIn controller, string user = "alice") => new[] { "ready:[false,null]", "verifyUserApproval",
            $"setMimeUrl:[\"{controller.ProfileLink}\",false]", Until("\"credentials\""), $"loginCredentials:[\"{user}\",\"{user}-password\"]",
            Until("\"view\":\"Connected\"") };

        private static string LastModel(string[] output) => output.Last(l => l.StartsWith("notify setModel "));

        [Fact]
        public void ControllerActionsAreAnsweredAndTakeEffect()
        {
            using var controller = StandIn.Controller("controller.useractions.json");
            using var driver = StandIn.VpnDriver(controller);
            using var client = StandIn.Client(vpnDriverPort: driver.Port);

            var output = client.Ui(SignIn(controller).Concat(new[] { Until("message-of-the-day"), "respondMotd:[\"message-of-the-day\"]",
                "respondMessage:[\"password-expiration\"]", "respondProfileConfigurationUpdate:[\"profile-configuration-update\"]",
                Until("127.0.0.1 (2)"), Until("\"hasPendingVersionUpdate\":true"), "respondClientUpdate" }).ToArray());

            foreach (var call in new[] { "respondMotd", "respondMessage", "respondProfileConfigurationUpdate", "respondClientUpdate" })
                Assert.Contains($"reply {call} true", output);
            Assert.Contains("\"userActions\":[]", LastModel(output));
            var mark = Path.Combine(client.Folder, "update", "install.sh.done");
            for (var i = 0; i < 50 && !File.Exists(mark); i++) Thread.Sleep(100);
            Assert.True(File.Exists(mark));

            // a configuration update that comes in while the previous one is applied is applied after it
            var handler = new ProfileConfigurationUpdateHandler(new UserActionLifeCycleLogic(null, SignInJobsTests.Fake<IActionCenter>.Create((m, _) =>
                m.ReturnType == typeof(Task) ? Task.CompletedTask : null), null, null, null, null, SignInJobsTests.Fake<ITokenProvider>.Create((_, _) => null), null, null));
            var (started, release, newer, action) = (new TaskCompletionSource(), new TaskCompletionSource(), false, new ProfileConfigurationUpdateAction());
            handler.ConsumeAsync(new ProfileConfigurationUpdateConsumable(() => { started.SetResult(); return release.Task; }), null).Wait();
            handler.ProcessAsync(action).Wait();
            Assert.True(started.Task.Wait(5000));
            handler.ConsumeAsync(new ProfileConfigurationUpdateConsumable(() => { newer = true; return Task.CompletedTask; }), null).Wait();
            release.SetResult();
            for (var i = 0; i < 50 && !newer; i++) { Thread.Sleep(20); handler.ProcessAsync(action).Wait(); }
            Assert.True(newer);
        }

        [Fact]
        public void GatewayRequestsAreAnsweredAndReachTheController()
        {
            using var controller = StandIn.Controller("controller.useractions.json");
            using var driver = StandIn.VpnDriver(controller);
            using var client = StandIn.Client(vpnDriverPort: driver.Port);
            var provider = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("provider:local")));

            var ui = Task.Run(() => client.Ui(SignIn(controller).Concat(new[] {
                Until("Password again"), "respondEnterPassword:[\"a2\",\"alice-password\"]",
                Until("Why?"), "respondReason:[\"a1\",\"for the audit\"]", Until("Hello"), "respondMessage:[\"a3\"]",
                Until("\"appShortcuts\":[{"), "appTriggered:[\"Office/Intranet/Wiki\"]", Until("webLink"),
                "appTriggered:[\"Office/Intranet/Shell\"]", Until("\"unsupported-shortcut\""), "respondUnsupportedShortcut:[\"unsupported-shortcut\"]",
                "sleep:[1]" }).ToArray()));
            driver.WaitFor("login -> true", 60);
            foreach (var push in new[] {
                $"{{\"id\":2,\"method\":\"password-authentication\",\"params\":{{\"message\":\"Password again\",\"actionIdentifier\":\"a2\",\"claimSuffix\":\"pw1\",\"providerId\":\"{provider}\"}}}}",
                "{\"id\":1,\"method\":\"reason\",\"params\":{\"message\":\"Why?\",\"actionIdentifier\":\"a1\",\"claimSuffix\":\"reason1\"}}",
                "{\"id\":3,\"method\":\"display-message\",\"params\":{\"message\":\"Hello\",\"actionIdentifier\":\"a3\"}}",
                "{\"method\":\"app-update\",\"params\":{\"apps\":{\"Intranet\":{\"status\":\"Available\",\"appDatas\":[{\"name\":\"Wiki\",\"url\":\"https://wiki.example/\"},{\"name\":\"Shell\",\"url\":\"ssh://host.example\"}]}}}}",
                "{\"id\":4,\"method\":\"send-logs\",\"params\":{\"id\":\"up1\",\"hostname\":\"gateway-1\"}}" })
                driver.Command("push Office " + push);
            var output = ui.Result;

            Assert.Contains("notify webLink {\"url\":\"https://wiki.example/\"}", output);
            Assert.DoesNotContain(new[] { "\"a1\"", "\"a2\"", "\"a3\"", "unsupported-shortcut" }, LastModel(output).Contains);
            controller.WaitFor("remedy claims {\"pw1\"", 10);
            controller.WaitFor("\"reason\":{\"reason1\":\"for the audit\"}", 10);
            controller.WaitFor("logs stored", 10);
        }

        [Fact]
        public void ARefusedPasswordIsRenewedAndThenAPushedConfigurationRemovesTheProfile()
        {
            using var controller = StandIn.Controller("controller.useractions.json");
            using var driver = StandIn.VpnDriver(controller);
            using var client = StandIn.Client(vpnDriverPort: driver.Port);

            // bob's password changes on the controller after his sign-in (a wrong one is refused, and asked again); the
            // re-authorization leaves the configured profile out
            var ui = Task.Run(() => client.Ui(SignIn(controller, "bob").Concat(new[] { Until("profile-configuration-update"),
                "respondProfileConfigurationUpdate:[\"profile-configuration-update\"]", Until("127.0.0.1 (2)"), Until("renewCredentials"),
                "respondRenewCredentials:[\"renew-credentials\",\"bob-password\"]", "next:[\"\\\"errorMessage\\\":\\\"The password is not valid.\\\"\"]",
                "respondRenewCredentials:[\"renew-credentials\",\"bob-new\"]", "next:[\"profile-configuration-update\"]",
                "respondProfileConfigurationUpdate:[\"profile-configuration-update\"]", Until("showSuccessfulCheck\":true"), "sleep:[3]" }).ToArray()));
            client.WaitFor("RemoveRequest 'ProfileConfigurationUpdateAction", 60);
            driver.PushTokenRenewal(client);
            var output = ui.Result;

            controller.WaitFor("password of 'bob' changed", 1);
            Assert.DoesNotContain(new[] { "127.0.0.1 (2)", "renew-credentials", "profile-configuration-update" }, LastModel(output).Contains);
            Assert.Contains("\"connected\":true", LastModel(output));
        }

        [Fact]
        public void AnAppCancelledDuringItsRemedyIsNotOpened()
        {
            using var controller = StandIn.Controller("controller.useractions.json");
            using var driver = StandIn.VpnDriver(controller);
            using var client = StandIn.Client(vpnDriverPort: driver.Port);

            var ui = Task.Run(() => client.Ui(SignIn(controller).Concat(new[] { Until("\"appShortcuts\":[{"), "appTriggered:[\"Office/Intranet/Wiki\"]",
                Until("Why the wiki?"), "appCancelled:[\"w1\"]", "sleep:[1]" }).ToArray()));
            driver.WaitFor("login -> true", 60);
            driver.Command("push Office {\"method\":\"app-update\",\"params\":{\"apps\":{\"Intranet\":{\"status\":\"Available\",\"remedies\":[{\"type\":\"Reason\"," +
                           "\"active\":true,\"message\":\"Why the wiki?\",\"actionIdentifier\":\"w1\"}],\"appDatas\":[{\"name\":\"Wiki\",\"url\":\"https://wiki.example/\"}]}}}}");
            var output = ui.Result;

            Assert.Contains("reply appCancelled true", output);
            Assert.DoesNotContain("\"w1\"", LastModel(output));
            Assert.DoesNotContain(output, l => l.StartsWith("notify webLink"));
        }

        [Fact]
        public void SaveLogsGivesAZipOfTheLogFile()
        {
            using var client = StandIn.Client();

            // two packages in the same second: each has a name of its own (an upload deletes its own package)
            var paths = client.Ui("ready:[false,null]", "saveLogs:[]", "saveLogs:[]").Where(l => l.StartsWith("reply saveLogs "))
                .Select(reply => reply.Substring("reply saveLogs ".Length).Trim('"')).ToArray();

            Assert.Equal(2, paths.Distinct().Count());
            foreach (var path in paths)
            {
                using (var zip = ZipFile.OpenRead(path))
                {
                    // the log file and what the package adds, but nothing else of the data folder (device-id, secure storage)
                    Assert.Equal(new[] { "application/client.log", "shortcuts.json", "system.json" }, zip.Entries.Select(e => e.FullName).Order());
                }
                File.Delete(path);
            }
        }

        [Fact]
        public async Task ClientUpdateIsDownloadedVerifiedAndRun()
        {
            using var controller = StandIn.Controller("controller.useractions.json");
            var url = controller.WaitFor("client update at", 1).Split(' ').Last();
            var data = StandIn.NewFolder();
            var logic = new CheckedUpdateLogic(data) { Rejects = true };
            var done = new TaskCompletionSource<UpdateClientResult>();
            logic.UpdateStateChangedAsync += result =>
            {
                if (result.State != UpdateClientState.Downloading) done.TrySetResult(result);
                return Task.CompletedTask;
            };

            Assert.False((await logic.StartUpdatingAsync()).Item1); // nothing downloaded yet
            Assert.True(await logic.TriggerVersionUpdateAsync(url, false));
            Assert.Equal(UpdateClientState.Error, (await done.Task.WaitAsync(TimeSpan.FromSeconds(20))).State); // rejected and deleted
            (logic.Rejects, done) = (false, new TaskCompletionSource<UpdateClientResult>());
            await Task.Delay(500); // the downloader ends its run
            Assert.True(await logic.TriggerVersionUpdateAsync(url, false)); // same ETag, but the file is gone: downloaded again
            var downloaded = await done.Task.WaitAsync(TimeSpan.FromSeconds(20));

            Assert.Equal(UpdateClientState.Complete, downloaded.State);
            Assert.True(logic.HasPendingVersionUpdate());
            Assert.True((await downloaded.StartUpdateActionAsync!()).success);
            Assert.False(logic.HasPendingVersionUpdate());
            var mark = Path.Combine(data, "update", "install.sh.done");
            for (var i = 0; i < 50 && !File.Exists(mark); i++) await Task.Delay(100);
            Assert.Equal("installed\n", File.ReadAllText(mark));
        }

        private class CheckedUpdateLogic(string data) : LinuxVersionUpdateLogic(new FileSettingsManager(data), data)
        {
            public bool Rejects;
            protected override bool VerifyInstaller(string filePath) => !Rejects;
        }

        [Fact]
        public void ReasonAndPasswordRemediesOfAnAppKeepTheirKind()
        {
            ClientAppRemedy Remedy(string type) => new(type, true, null, new ClientAppRemedyParams("id", "message", new RemedyProperties("suffix", (string)null)));

            Assert.IsType<RemedyReason>(RemedyCreation.CreateConsumable(Remedy("Reason")));
            Assert.IsType<RemedyEnterPassword>(RemedyCreation.CreateConsumable(Remedy("PasswordAuthentication")));
        }
    }
}
