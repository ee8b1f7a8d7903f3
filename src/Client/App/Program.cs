using System;
using System.Threading.Tasks;
using Shared.Client.App.Configuration;
using Shared.Client.App.Platform;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App
{
    /// <summary>
    /// Start of the client core: reads the options, builds the logic with this platform's parts and runs it until quit
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }
            string Option(string name, string defaultValue) => options.TryGetValue(name, out var value) ? value : defaultValue;

            var dataDirectory = Path.GetFullPath(Option("data", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".security")));
            Directory.CreateDirectory(dataDirectory);
            Log.LogFile = Path.Combine(dataDirectory, "client.log");
            Log.Level = Option("log-level", "info").ToLogLevel();
            App.RegisterAppExceptionHandler();

            var appConfiguration = new AppConfiguration(new FileSettingsManager(dataDirectory), new FileSecureStorage(dataDirectory))
            {
                SystemInformationProvider = new LinuxSystemInformationProvider(dataDirectory)
            };
            var vpnDriver = new TcpTextCommunicationFactory(new Uri("tcp://" + Option("vpn-driver", "localhost:29100")));

            var logicFactory = new LogicFactory(appConfiguration, vpnDriver, new NullVersionUpdateLogic(), ClientType.Full);
            await using var app = new App(logicFactory, new TcpServiceListenerFactory(logicFactory.EmpowerLiveAppFactory, int.Parse(Option("ui-port", "29000")), Option("ui-token", null)));
            await app.RunUntilExit().ConfigureAwait(false);
        }
    }
}
