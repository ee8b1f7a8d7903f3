using System;
using System.Threading.Tasks;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.App.Platform;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;
using Shared.Extensions;
using Shared.FIDO2;

namespace Shared.Client.App
{
    /// <summary>
    /// Start of the client core: reads the options, builds the logic with this platform's parts and runs it until quit
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var headless = args.Contains("--headless");
            args = args.Where(arg => arg != "--headless").ToArray();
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

            var settingsManager = new FileSettingsManager(dataDirectory, headless);
            var secureStorage = new FileSecureStorage(dataDirectory);
            var appConfiguration = new AppConfiguration(settingsManager, secureStorage)
            {
                SystemInformationProvider = new LinuxSystemInformationProvider(dataDirectory),
                DeviceScriptHandler = new LinuxDeviceScriptHandler(settingsManager),
                ShortcutHandler = new WebShortcutHandler(),
                Fido2Handler = new Fido2Handler(new Fido2Communication())
            };
            if (headless)
            {
                appConfiguration.PlatformTools = new AlwaysOnHeadlessPlatformTools();
            }
            appConfiguration.ExternalAuthenticationHandler.Port = int.Parse(Option("saml-port", ExternalAuthenticationHandler.SamlPort.ToString()));
            var vpnDriver = new TcpTextCommunicationFactory(new Uri("tcp://" + Option("vpn-driver", "localhost:29100")));

            var logicFactory = new LogicFactory(appConfiguration, vpnDriver, new LinuxVersionUpdateLogic(settingsManager, dataDirectory), headless ? ClientType.Headless : ClientType.Full);
            if (headless)
            {
                await using var service = new ServiceApp(logicFactory.StatusProvider, new UnixSocketServerCommunicationFactory(),
                    new FileConfiguratorManager(settingsManager, secureStorage), appConfiguration.PlatformTools, logicFactory, dataDirectory);
                await service.StartService(true).ConfigureAwait(false);
                return;
            }
            await using var app = new App(logicFactory, new TcpServiceListenerFactory(logicFactory.EmpowerLiveAppFactory, int.Parse(Option("ui-port", "29000")), Option("ui-token", null)));
            await app.RunUntilExit().ConfigureAwait(false);
        }
    }
}
