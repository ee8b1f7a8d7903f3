using System;
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator
{
    /// <summary>
    /// Applies, reports and removes the headless service configuration (profile link, credentials,
    /// authentication certificate, log level).
    /// </summary>
    public class ConfigureParser
    {
        private readonly IConfiguratorManager _configurationManager;
        private readonly Setup _setup;

        public ConfigureParser(IConfiguratorManager configurationManager, Setup setup)
        {
            _configurationManager = configurationManager;
            _setup = setup;
        }

        public StoredConfigurationContract GetConfig(bool ignoreAuthenticationParameters)
        {
            var config = new StoredConfigurationContract
            {
                ProfileLink = _configurationManager.ControllerUrl?.ToString(),
                LogLevel = Log.Level.ToString()
            };

            if (!ignoreAuthenticationParameters)
            {
                config.Username = _configurationManager.GetCredentials()?.Username;
                config.AuthenticationCertificateName = _configurationManager.PreferredAuthenticationCertificateName;
            }

            return config;
        }

        public GenericContract RemoveConfig()
        {
            var controllerUrl = _configurationManager.ControllerUrl;

            _configurationManager.RemoveControllerUrl();
            _configurationManager.RemoveProfilesControlledByAdminCollectives();
            _configurationManager.RemoveCredentials();
            _configurationManager.RemoveAuthenticationCertificateName();
            _configurationManager.UseLocalComputerCertificateStore = false;
            if (controllerUrl != null)
            {
                _configurationManager.RemoveCaCert(controllerUrl.Host);
            }

            _setup.ClearRememberMe();

            Log.Info("Configuration removed.");
            return new GenericContract { Success = true, Message = "Configuration removed." };
        }

        public List<ParseResultContract> ParseConfigureParams(ConfigurationContract config)
        {
            ConfiguratorParams configuratorParams;
            try
            {
                configuratorParams = ConfiguratorParams.ParseFromContract(config);
            }
            catch (ArgumentException e)
            {
                return [Failure(e.Message)];
            }

            var results = new List<ParseResultContract>();

            if (configuratorParams.ControllerUrl != null)
            {
                results.Add(SetProfileLink(configuratorParams.ControllerUrl));
            }

            if (configuratorParams.Username != null || configuratorParams.Password != null)
            {
                results.Add(SetCredentials(configuratorParams.Username, configuratorParams.Password));
            }

            if (configuratorParams.AuthenticationCertificatePath != null)
            {
                results.Add(SetAuthenticationCertificate(configuratorParams.AuthenticationCertificatePath,
                    configuratorParams.AuthenticationCertificatePassword));
            }

            if (configuratorParams.LocalComputerCertificateName != null)
            {
                _configurationManager.UseLocalComputerCertificateStore = true;
                _configurationManager.PreferredAuthenticationCertificateName = configuratorParams.LocalComputerCertificateName;
                results.Add(Success($"Local computer certificate '{configuratorParams.LocalComputerCertificateName}' will be used."));
            }

            if (configuratorParams.LogLevel is { } logLevel)
            {
                Log.Level = logLevel;
                results.Add(Success($"Log level set to '{logLevel}'."));
            }

            if (results.Count == 0)
            {
                results.Add(Failure("No configuration parameters given."));
            }

            return results;
        }

        private ParseResultContract SetProfileLink(string profileLink)
        {
            if (!Uri.TryCreate(profileLink, UriKind.Absolute, out var controllerUrl))
            {
                return Failure("Invalid profile link.");
            }

            _configurationManager.ControllerUrl = controllerUrl;
            return Success("Profile link set.");
        }

        private ParseResultContract SetCredentials(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return Failure("Both username and password are required.");
            }

            _configurationManager.StoreCredentials(new Credentials(username, password));
            return Success($"Credentials for '{username}' stored.");
        }

        private ParseResultContract SetAuthenticationCertificate(string path, string password)
        {
            try
            {
                var name = _configurationManager.StoreAuthenticationCert(path, password);
                _configurationManager.UseLocalComputerCertificateStore = false;
                _configurationManager.PreferredAuthenticationCertificateName = name;
                return Success($"Authentication certificate '{name}' stored.");
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to store authentication certificate: {e.Message}");
                return Failure($"Failed to store authentication certificate: {e.Message}");
            }
        }

        private static ParseResultContract Success(string response) => new() { Success = true, Response = response };

        private static ParseResultContract Failure(string response) => new() { Success = false, Response = response };
    }
}
