using System.Text;
using System.Text.RegularExpressions;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Url;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;

namespace Security.Tests
{
    /// <summary>
    /// Two controllers and a data folder in which a first run of the program added a profile for each
    /// (the second controller is reached as localhost: the client keeps one CA per host)
    /// </summary>
    public sealed class TwoProfiles : IDisposable
    {
        public readonly StandIn First = StandIn.Controller(), Second = StandIn.Controller();
        public readonly string Data = StandIn.NewFolder();
        public readonly string[] Added;
        public readonly string FirstId, SecondId;

        public TwoProfiles()
        {
            using (var client = StandIn.Client(dataFolder: Data))
                Added = client.Ui("--wait", "1", "ready:[false,null]", "verifyUserApproval:[]",
                    $"setMimeUrl:[\"{First.ProfileLink}\",false]", $"setProvidedUrl:[\"{ProfileJobsTests.Local(Second)}\"]");
            FirstId = ProfileJobsTests.Id(Added, "setMimeUrl");
            SecondId = ProfileJobsTests.Id(Added, "setProvidedUrl");
        }

        /// <summary>The program on a copy of the prepared data folder</summary>
        public StandIn Client() => Copy(Data);

        internal static StandIn Copy(string data)
        {
            var copy = StandIn.NewFolder();
            foreach (var file in Directory.GetFiles(data).Where(f => !f.EndsWith(".log")))
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            return StandIn.Client(dataFolder: copy);
        }

        public void Dispose()
        {
            First.Dispose();
            Second.Dispose();
        }
    }

    /// <summary>
    /// A profile group (Primary on one controller, Fallback with weight 0 on another) and an ungrouped profile (Plain)
    /// on the second controller, added by a first run of the program
    /// </summary>
    public sealed class GroupProfiles : IDisposable
    {
        public StandIn Primary = StandIn.Controller();
        public readonly StandIn Second = StandIn.Controller();
        public readonly string Data = StandIn.NewFolder();
        public readonly string PrimaryId, PlainId;

        public GroupProfiles()
        {
            string[] added;
            using (var client = StandIn.Client(dataFolder: Data))
                added = client.Ui("ready:[false,null]", "verifyUserApproval:[]",
                    $"setMimeUrl:[\"{Primary.ProfileLink}&name=Primary&group=g&weight=100\",false]",
                    $"setMimeUrl:[\"{ProfileJobsTests.Local(Second)}&name=Fallback&group=g&weight=0\",false]",
                    $"setMimeUrl:[\"{ProfileJobsTests.Local(Second)}&name=Plain\",false]");
            var ids = added.Where(l => l.StartsWith("reply setMimeUrl ")).Select(l => Regex.Match(l, "\"id\":\"(\\w+)\"").Groups[1].Value).ToArray();
            (PrimaryId, PlainId) = (ids[0], ids[2]);
        }

        public StandIn Client() => TwoProfiles.Copy(Data);

        public void Dispose()
        {
            Primary.Dispose();
            Second.Dispose();
        }
    }

    public class ProfileJobsTests : IClassFixture<TwoProfiles>
    {
        private const string Login = "until:[\"\\\"view\\\":\\\"Login\\\"\"]";
        private readonly TwoProfiles _two;

        public ProfileJobsTests(TwoProfiles two) => _two = two;

        internal static string Local(StandIn controller) => controller.ProfileLink.Replace("127.0.0.1", "localhost");

        internal static string Id(string[] output, string method) =>
            Regex.Match(output.Single(l => l.StartsWith($"reply {method} ")), "\"id\":\"(\\w+)\"").Groups[1].Value;

        private static string Model(string[] output) => output.Last(l => l.StartsWith("notify setModel "));

        private static string Selected(string id) => $"next:[\"\\\"selectedProfile\\\":\\\"{id}\\\"\"]";

        [Fact]
        public void ValidateUrlTellsAGoodAMalformedAndAnExistingLink()
        {
            using var client = _two.Client();

            var output = client.Ui("ready:[false,null]", Login, $"validateUrl:[\"{_two.Second.ProfileLink}\"]",
                "validateUrl:[\"https://controller.example/?idp=local\"]", $"validateUrl:[\"{_two.First.ProfileLink}\"]");

            Assert.Equal(new[]
            {
                "reply validateUrl true",
                "error validateUrl {\"code\":-32000,\"message\":\"The profile link is not valid.\"}",
                "reply validateUrl {\"name\":\"127.0.0.1\"}"
            }, output.Where(l => l.Contains(" validateUrl ")));
        }

        [Fact]
        public void AddedProfilesAreShownAndKeptOverARestart()
        {
            Assert.Contains($"\"profiles\":[{{\"id\":\"{_two.FirstId}\",\"name\":\"127.0.0.1\",\"groupId\":null}},{{\"id\":\"{_two.SecondId}\",\"name\":\"localhost\",\"groupId\":null}}]", Model(_two.Added));

            using var client = _two.Client();
            var output = client.Ui("ready:[false,null]", Login);

            Assert.Contains(_two.FirstId, Model(output));
            Assert.Contains(_two.SecondId, Model(output));
        }

        [Fact]
        public void ALinkWithAnotherCaFingerprintIsRefused()
        {
            using var client = StandIn.Client();
            var link = _two.First.ProfileLink;
            var wrong = Regex.Replace(link, "ca=\\w+", "ca=" + new string('0', 64));

            var output = client.Ui("ready:[false,null]", "verifyUserApproval:[]", $"setMimeUrl:[\"{wrong}\",false]",
                $"setMimeUrl:[\"{wrong}&nextCa={link.Split("ca=")[1]}\",false]");

            // the CA fingerprint must match the link's, or its next CA fingerprint
            Assert.Equal("error setMimeUrl {\"code\":-32000,\"message\":\"The certificate of the controller is not trusted.\"}", output.First(l => l.Contains(" setMimeUrl ")));
            Assert.StartsWith("reply setMimeUrl {\"id\":", output.Last(l => l.Contains(" setMimeUrl ")));
        }

        [Fact]
        public void SetProfileSwitchesBetweenTheControllers()
        {
            using var client = _two.Client();

            var output = client.Ui("ready:[false,null]", Login, $"setProfile:[\"{_two.FirstId}\"]", Selected(_two.FirstId),
                $"setProfile:[\"{_two.SecondId}\"]", Selected(_two.SecondId));

            Assert.Equal(2, output.Count(l => l == "reply setProfile true"));
            Assert.DoesNotContain(output, l => l.StartsWith("timeout"));
            Assert.Contains($"Switched to profile 'localhost' (id: {_two.SecondId}", File.ReadAllText(Path.Combine(client.Folder, "client.log")));
        }

        [Fact]
        public void RemoveProfileForgetsIt()
        {
            using var client = _two.Client();

            var output = client.Ui("ready:[false,null]", Login, $"removeProfile:[\"{_two.SecondId}\"]",
                $"next:[\"\\\"profiles\\\":[{{\\\"id\\\":\\\"{_two.FirstId}\\\",\\\"name\\\":\\\"127.0.0.1\\\",\\\"groupId\\\":null}}]\"]");

            Assert.DoesNotContain(output, l => l.StartsWith("timeout"));
            Assert.DoesNotContain(_two.SecondId, File.ReadAllText(Path.Combine(client.Folder, "secure.json")));
        }

        // ---- the rules under the jobs ----

        [Fact]
        public void AProfileLinkCarriesControllerProviderFingerprintsSpaNameAndGroup()
        {
            var ca = new string('a', 64);
            var link = UrlFormatter.Parse($"https://ctl.example:8443/path?idp=corp%20sso&ca={ca.ToUpperInvariant()}&nextCa={new string('b', 64)}&spaName=s&spaKey=k&name=Office&group=g1&weight=10");

            Assert.Equal("https://ctl.example:8443/", link.ControllerUrl.Url.ToString());
            Assert.Equal(("corp sso", ca, new string('b', 64), "Office", "g1", 10), (link.IdentityProviderName, link.CaFingerprint, link.NextCaFingerprint, link.Name, link.GroupId, link.GroupWeight));
            Assert.Equal(("s", "k"), (link.ControllerUrl.Spa.Name, link.ControllerUrl.Spa.Key));

            foreach (var bad in new[] { "ctl.example", "ftp://ctl.example/?idp=a&ca=" + ca, "https://ctl.example/?ca=" + ca, "https://ctl.example/?idp=a&ca=12", "https://ctl.example/?idp=a&ca=" + ca + "&weight=x" })
                Assert.Throws<UrlException>(() => UrlFormatter.Parse(bad));
            // a controller whose profiles an administrator configures takes no links
            Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl($"https://ctl.example/?idp=a&ca={ca}", new[] { ca }, out _));
        }

        [Fact]
        public void HttpAnswersBecomeTheExceptionsTheCallersCatch()
        {
            HttpResponse Answer(string raw) => new HttpConnection(new Canned(raw), new HttpHostname("ctl.example"))
                .Request(HttpMethod.Get, new HttpUri("/providers/a"), new HttpMimeType("application/json"), Array.Empty<byte>(), new HttpHeaderDictionary());

            Assert.Equal("{\"a\":1}", Answer("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n3\r\n{\"a\r\n4\r\n\":1}\r\n0\r\n\r\n").Body);
            var notFound = Assert.Throws<HttpNotFoundException>(() => Answer("HTTP/1.1 404 Not Found\r\nContent-Length: 2\r\n\r\nno"));
            Assert.Equal((404, "no"), (notFound.StatusCode, notFound.Body));
            Assert.Throws<HttpSeeOtherException>(() => Answer("HTTP/1.1 303 See Other\r\nContent-Length: 0\r\n\r\n"));
            Assert.Throws<HttpLicenseException>(() => Answer("HTTP/1.1 402 Payment Required\r\nContent-Length: 0\r\n\r\n"));
            Assert.Throws<HttpNotAcceptableException>(() => Answer("HTTP/1.1 406 Not Acceptable\r\nContent-Length: 0\r\n\r\n"));
            Assert.Throws<HttpPreconditionFailedException>(() => Answer("HTTP/1.1 412 Precondition Failed\r\nContent-Length: 0\r\n\r\n"));
            Assert.Equal(503, Assert.Throws<HttpException>(() => Answer("HTTP/1.1 503 Unavailable\r\nContent-Length: 0\r\n\r\n")).StatusCode);
        }

        /// <summary>A connection that answers every request with the same bytes, one byte at a time</summary>
        private sealed class Canned(string answer) : ICommunication
        {
            private int _at;
            public void Send(byte[] data) => _at = 0;
            public Task SendAsync(byte[] data) => Task.CompletedTask;
            public byte[] Read(int extraTimeout = 0) => new[] { Encoding.UTF8.GetBytes(answer)[_at++] };
            public Task<byte[]> ReadAsync() => Task.FromResult(Read());
            public void Connect(string ipAddress = null) { }
            public void Dispose() { }
        }
    }

    public class ProfileGroupJobsTests : IClassFixture<GroupProfiles>
    {
        private const string Login = "until:[\"\\\"view\\\":\\\"Login\\\"\"]";
        private readonly GroupProfiles _group;

        public ProfileGroupJobsTests(GroupProfiles group) => _group = group;

        private static void WaitLog(StandIn client, string text, int count = 1)
        {
            for (var i = 0; i < 300; i++)
            {
                if (Regex.Matches(File.ReadAllText(Path.Combine(client.Folder, "client.log")), Regex.Escape(text)).Count >= count) return;
                Thread.Sleep(100);
            }
            throw new TimeoutException(text);
        }

        private static string Signal(StandIn client, string name) => $"file:[\"{Path.Combine(client.Folder, name)}\"]";

        private static void Give(StandIn client, string name) => File.WriteAllText(Path.Combine(client.Folder, name), "");

        [Fact]
        public void AbortProfileSelectionKeepsThePreviousProfile()
        {
            using var client = _group.Client();
            _group.Primary.Freeze(true); // its controller takes connections but answers nothing: the selection waits
            Task<string[]> ui;
            try
            {
                ui = Task.Run(() => client.Ui("ready:[false,null]", Login, $"setProfile:[\"{_group.PrimaryId}\"]", Signal(client, "probing"),
                    "abortProfileSelection:[]", "next:[\"\\\"profileSelectionOngoing\\\":false\"]"));
                WaitLog(client, "Checking whether the controller of profile 'Primary'");
                Give(client, "probing");
                WaitLog(client, "AbortProfileSelection");
            }
            finally
            {
                _group.Primary.Freeze(false);
            }

            Assert.DoesNotContain(ui.Result, l => l.StartsWith("timeout"));
            WaitLog(client, "Profile selection was aborted by user. Keeping the previous profile.");
            Assert.Contains($"\"selectedProfile\":\"{_group.PlainId}\"", ui.Result.Last(l => l.StartsWith("notify setModel ")));
        }

        [Fact]
        public void TheFallbackProfileReconnectsToItsPrimaryControllerOrStays()
        {
            // the group is added in the run that uses it, by a first UI connection; the UI then connects again
            using var client = StandIn.Client();
            var added = client.Ui("ready:[false,null]", "verifyUserApproval:[]", $"setMimeUrl:[\"{_group.Primary.ProfileLink}&name=Primary&group=g&weight=100\",false]",
                $"setMimeUrl:[\"{ProfileJobsTests.Local(_group.Second)}&name=Fallback&group=g&weight=0\",false]");
            var primaryId = Regex.Match(added.First(l => l.StartsWith("reply setMimeUrl ")), "\"id\":\"(\\w+)\"").Groups[1].Value;
            WaitLog(client, "Switched to profile 'Primary'", 2);
            const string check = "Checking whether the controller of profile 'Primary'";
            var checks = Regex.Matches(File.ReadAllText(Path.Combine(client.Folder, "client.log")), check).Count; // one per selection in the group so far
            _group.Primary.Dispose();
            var ui = Task.Run(() => client.Ui("--timeout", "40", "ready:[false,null]", Login, $"setProfile:[\"{primaryId}\"]",
                "until:[\"\\\"isSessionFallback\\\":true\"]", Signal(client, "up"),
                "respondReconnectFallbackProfile:[\"r\"]", Signal(client, "probing"), "respondCancelReconnectFallbackProfile:[\"r\"]", Signal(client, "kept"),
                "respondReconnectFallbackProfile:[\"r\"]", "next:[\"\\\"isSessionFallback\\\":false\"]"));

            WaitLog(client, "Switched to profile 'Fallback'");
            _group.Primary = StandIn.ControllerAgain(_group.Primary);
            _group.Primary.Freeze(true);
            try
            {
                Give(client, "up");
                WaitLog(client, check, checks + 2);
                Give(client, "probing");
                WaitLog(client, "respondCancelReconnectFallbackProfile");
            }
            finally
            {
                _group.Primary.Freeze(false);
            }
            WaitLog(client, "Switched to profile 'Fallback'", 2);
            Give(client, "kept");

            Assert.DoesNotContain(ui.Result, l => l.StartsWith("timeout"));
            Assert.Contains("Profile selection was aborted by user", File.ReadAllText(Path.Combine(client.Folder, "client.log")));
            Assert.Contains($"\"isSessionFallback\":false,", ui.Result.Last(l => l.StartsWith("notify setModel ")));
            Assert.Contains($"\"selectedProfile\":\"{primaryId}\"", ui.Result.Last(l => l.StartsWith("notify setModel ")));
        }
    }
}
