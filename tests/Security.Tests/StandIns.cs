using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Security.Tests
{
    /// <summary>
    /// Starts the program and the stand-ins as the README does, as processes, and drives the program through stubs/ui
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public static readonly string Repo = FindRepo();
        private readonly Process _process;
        private readonly List<string> _output = new();

        public int Port { get; }
        public string Folder { get; }

        private StandIn(string dll, int port, string folder, string readyText, params string[] args)
            : this(new Dictionary<string, string>(), dll, port, folder, readyText, args)
        {
        }

        private StandIn(Dictionary<string, string> environment, string dll, int port, string folder, string readyText, params string[] args)
        {
            Port = port;
            Folder = folder;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            foreach (var (name, value) in environment) start.Environment[name] = value;
            start.ArgumentList.Add(dll);
            foreach (var arg in args) start.ArgumentList.Add(arg);
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            WaitFor(readyText, 60);
        }

        /// <summary>The client core on a free UI port, with its own data folder (kept over a restart when given)</summary>
        public static StandIn Client(string token = "token", string? dataFolder = null, int vpnDriverPort = 1)
        {
            var port = FreePort();
            dataFolder ??= NewFolder();
            return new(Path.Combine(AppContext.BaseDirectory, "Security.dll"), port, dataFolder, "Started listening",
                "--ui-port", port.ToString(), "--ui-token", token, "--data", dataFolder, "--vpn-driver", $"localhost:{vpnDriverPort}", "--log-level", "debug");
        }

        /// <summary>
        /// The client core with its browser sign-in listener on samlPort (--saml-port), trusting the controller stand-in's CA as
        /// the system does (SSL_CERT_FILE): the client reaches an identity provider over the system trust store
        /// </summary>
        public static StandIn ExternalClient(StandIn controller, int samlPort, string? dataFolder = null, int vpnDriverPort = 1)
        {
            var port = FreePort();
            dataFolder ??= NewFolder();
            return new(new Dictionary<string, string> { ["SSL_CERT_FILE"] = Path.Combine(controller.Folder, "ca.pem") },
                Path.Combine(AppContext.BaseDirectory, "Security.dll"), port, dataFolder, "Started listening", "--ui-port", port.ToString(), "--ui-token", "token",
                "--data", dataFolder, "--vpn-driver", $"localhost:{vpnDriverPort}", "--saml-port", samlPort.ToString(), "--log-level", "debug");
        }

        /// <summary>The client core as <see cref="Client"/> does, with these environment variables (e.g. SHIMFIDO2_KEY_FILE, SHIMFIDO2_PIN)</summary>
        public static StandIn Client(Dictionary<string, string> environment, string? dataFolder = null, int vpnDriverPort = 1)
        {
            var port = FreePort();
            dataFolder ??= NewFolder();
            return new(environment, Path.Combine(AppContext.BaseDirectory, "Security.dll"), port, dataFolder, "Started listening",
                "--ui-port", port.ToString(), "--ui-token", "token", "--data", dataFolder, "--vpn-driver", $"localhost:{vpnDriverPort}", "--log-level", "debug");
        }

        /// <summary>The controller stand-in with the given config (a file under stubs/controller)</summary>
        public static StandIn Controller(string config = "controller.example.json", string? state = null)
        {
            var port = FreePort();
            state ??= NewFolder();
            return new(Dll("controller"), port, state, "profile-link:", "--port", port.ToString(),
                "--config", Path.Combine(Repo, "stubs", "controller", config), "--state", state);
        }

        /// <summary>The controller stand-in with the given config (a file under stubs/controller, or a full path) and more options (e.g. --http)</summary>
        public static StandIn Controller(string config, string? state, params string[] options)
        {
            var port = FreePort();
            state ??= NewFolder();
            return new(Dll("controller"), port, state, "profile-link:", new[] { "--port", port.ToString(),
                "--config", Path.Combine(Repo, "stubs", "controller", config), "--state", state }.Concat(options).ToArray());
        }

        /// <summary>The controller stand-in started again on the port and state folder of a stopped one (same CA, same link)</summary>
        public static StandIn ControllerAgain(StandIn stopped, string config = "controller.example.json") =>
            new(Dll("controller"), stopped.Port, stopped.Folder, "profile-link:", "--port", stopped.Port.ToString(),
                "--config", Path.Combine(Repo, "stubs", "controller", config), "--state", stopped.Folder);

        /// <summary>Stops (SIGSTOP: it accepts connections but answers nothing) or continues the stand-in process</summary>
        public void Freeze(bool frozen) => Process.Start("kill", $"-{(frozen ? "STOP" : "CONT")} {_process.Id}")!.WaitForExit();

        /// <summary>The VPN driver and gateway stand-in, checking tokens with the controller's signing key</summary>
        public static StandIn VpnDriver(StandIn controller)
        {
            var port = FreePort();
            return new(Dll("vpndriver"), port, controller.Folder, "listening", "--port", port.ToString(),
                "--controller-key", Path.Combine(controller.Folder, "token-signing-public.pem"));
        }

        /// <summary>The VPN driver stand-in's gateway tells the client that its last claims token ends now (token-renewal-notification)</summary>
        public void PushTokenRenewal(StandIn client)
        {
            var jti = System.Text.RegularExpressions.Regex.Matches(string.Join("\n", client.Output), @"Claims token updated \[TokenId: ([0-9a-f-]+)").Last().Groups[1].Value;
            Command($"push Office {{\"method\":\"token-renewal-notification\",\"params\":{{\"id\":\"{jti}\",\"timeLeft\":0}}}}");
        }

        public string ProfileLink => WaitFor("profile-link:", 1).Substring("profile-link:".Length).Trim();

        public bool HasExited => _process.WaitForExit(15000);

        public string[] Output { get { lock (_output) return _output.ToArray(); } }

        /// <summary>Sends a line to the stand-in's commands (e.g. push, pause, resume)</summary>
        public void Command(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>Waits for an output line that contains the text, and returns it</summary>
        public string WaitFor(string text, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                var line = Output.FirstOrDefault(l => l.Contains(text));
                if (line != null) return line;
                if (_process.HasExited) break;
                Thread.Sleep(100);
            }
            throw new TimeoutException($"'{text}' not seen in:\n" + string.Join("\n", Output.TakeLast(40)));
        }

        /// <summary>Waits until as many output lines as given contain the text, at most the given seconds</summary>
        public void WaitForCount(string text, int count, int seconds)
        {
            for (var i = 0; i < seconds * 10 && Output.Count(l => l.Contains(text)) < count; i++) Thread.Sleep(100);
        }

        /// <summary>Runs stubs/ui with the calls, and returns its output lines</summary>
        public static string[] Ui(int port, string? token, params string[] callsAndOptions)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Dll("ui"));
            start.ArgumentList.Add("--port");
            start.ArgumentList.Add(port.ToString());
            if (token != null)
            {
                start.ArgumentList.Add("--token");
                start.ArgumentList.Add(token);
            }
            foreach (var call in callsAndOptions) start.ArgumentList.Add(call);
            using var ui = Process.Start(start)!;
            var output = ui.StandardOutput.ReadToEnd();
            ui.WaitForExit();
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        public string[] Ui(params string[] callsAndOptions) => Ui(Port, "token", callsAndOptions);

        /// <summary>The headless client (--headless) with its own data folder (kept over a restart when given); its configurator socket is Folder/service.sock</summary>
        public static StandIn Headless(string? dataFolder = null, int vpnDriverPort = 1)
        {
            dataFolder ??= NewFolder();
            return new(Path.Combine(AppContext.BaseDirectory, "Security.dll"), 0, dataFolder, "Started listening",
                "--headless", "--data", dataFolder, "--vpn-driver", $"localhost:{vpnDriverPort}", "--log-level", "debug");
        }

        /// <summary>Runs stubs/configurator with one call on this headless client's socket, and returns its answer line</summary>
        public string Configurator(string method, string? parameters = null)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (var arg in new[] { Dll("configurator"), "--socket", Path.Combine(Folder, "service.sock"), "--timeout", "10", method }) start.ArgumentList.Add(arg);
            if (parameters != null) start.ArgumentList.Add(parameters);
            using var configurator = Process.Start(start)!;
            var output = configurator.StandardOutput.ReadToEnd();
            configurator.WaitForExit();
            return output.Trim();
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }

        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "security-tests", Guid.NewGuid().ToString("N"))).FullName;

        private static string Dll(string stub) => Path.Combine(Repo, "stubs", stub, "bin", "Debug", "net10.0", stub + ".dll");

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRepo([System.Runtime.CompilerServices.CallerFilePath] string file = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));
    }
}
