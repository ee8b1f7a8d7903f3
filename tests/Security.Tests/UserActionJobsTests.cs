using System.IO.Compression;
using Shared.Client.App.Platform;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Security.Tests
{
    public class UserActionJobsTests
    {
        [Fact]
        public void SaveLogsGivesAZipOfTheLogFile()
        {
            using var client = StandIn.Client();

            var reply = client.Ui("ready:[false,null]", "saveLogs:[]").Single(l => l.StartsWith("reply saveLogs "));

            var path = reply.Substring("reply saveLogs ".Length).Trim('"');
            using (var zip = ZipFile.OpenRead(path))
            {
                // the log file and what the package adds, but nothing else of the data folder (device-id, secure storage)
                Assert.Equal(new[] { "application/client.log", "shortcuts.json", "system.json" }, zip.Entries.Select(e => e.FullName).Order());
            }
            File.Delete(path);
        }

        [Fact]
        public async Task ClientUpdateIsDownloadedVerifiedAndRun()
        {
            using var controller = StandIn.Controller("controller.useractions.json");
            var url = controller.WaitFor("client update at", 1).Split(' ').Last();
            var data = StandIn.NewFolder();
            var logic = new LinuxVersionUpdateLogic(new FileSettingsManager(data), data);
            var done = new TaskCompletionSource<UpdateClientResult>();
            logic.UpdateStateChangedAsync += result =>
            {
                if (result.State != UpdateClientState.Downloading) done.TrySetResult(result);
                return Task.CompletedTask;
            };

            Assert.False((await logic.StartUpdatingAsync()).Item1); // nothing downloaded yet
            Assert.True(await logic.TriggerVersionUpdateAsync(url, false));
            var downloaded = await done.Task.WaitAsync(TimeSpan.FromSeconds(20));

            Assert.Equal(UpdateClientState.Complete, downloaded.State);
            Assert.True(logic.HasPendingVersionUpdate());
            Assert.True((await downloaded.StartUpdateActionAsync!()).success);
            Assert.False(logic.HasPendingVersionUpdate());
            var mark = Path.Combine(data, "update", "install.sh.done");
            for (var i = 0; i < 50 && !File.Exists(mark); i++) await Task.Delay(100);
            Assert.Equal("installed\n", File.ReadAllText(mark));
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
