/*
 * Exposes configuration and status commands over JSON-RPC, and StreamJsonRpc binds each public
 * method to the name in its attribute. Reads and writes of the stored configuration go to the
 * ConfigureParser. Suspension state, reloading and status come from the IServiceConfigHandler.
 * Every command that changes or reloads configuration ends in ReloadServiceAsync, which reloads
 * through the handler and then calls the subclass's Logout, so the current session is left and the
 * new settings can be picked up. While the handler reports Suspended, replies carry an extra note
 * that changes wait until the headless client resumes.
 */
using System.Linq;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Utility;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Service
{
    public abstract class ConfiguratorJsonRpcService
    {
        private const string SuspendedMessage = "Client is suspended due to Full Client currently running. Changes will apply when the headless client resumes.";

        private readonly ConfigureParser _configureParser;
        private readonly Interfaces.IServiceConfigHandler _configHandler;

        /// <summary>
        /// Passed to ConfigureParser.GetConfig on every get-config call; it stays false unless a
        /// subclass sets it.
        /// </summary>
        protected bool IgnoreAuthenticationParameters = false;

        protected ConfiguratorJsonRpcService(ConfigureParser configureParser, Interfaces.IServiceConfigHandler configHandler)
        {
            _configureParser = configureParser;
            _configHandler = configHandler;
        }

        [JsonRpcMethod("get-config")]
        public StoredConfigurationContract GetConfig()
        {
            Log.Info("Received get config request");
            return _configureParser.GetConfig(IgnoreAuthenticationParameters);
        }

        [JsonRpcMethod("remove-config")]
        public async Task<GenericContract> RemoveConfig()
        {
            Log.Info("Received request to remove config");
            var result = _configureParser.RemoveConfig();
            if (_configHandler.Suspended)
            {
                // The suspended note replaces any message the parser put in the result.
                result.Message = SuspendedMessage;
            }

            // The reload runs after the removal, so the handler reloads without the removed
            // configuration and the session is logged out.
            await ReloadServiceAsync().ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Request to set new configuration
        /// </summary>
        [JsonRpcMethod("send-config", UseSingleObjectParameterDeserialization = true)]
        public async Task<ConfigurationResponseContract> SendConfig(ConfigurationContract config)
        {
            // Secrets are masked only for the log line. ProfileLink keeps its first quarter, so a
            // 40-character link logs as its first 10 characters plus "...", and passwords become
            // "***". All three originals are put back before parsing, so the parser sees the real
            // values.
            var originalProfileLink = config.ProfileLink;
            if (originalProfileLink != null)
            {
                config.ProfileLink = originalProfileLink.Substring(0, originalProfileLink.Length / 4) + "...";
            }
            var originalPassword = config.Password;
            var originalCertificatePassword = config.AuthenticationCertificatePassword;
            if (originalPassword != null)
            {
                config.Password = "***";
            }
            if (originalCertificatePassword != null)
            {
                config.AuthenticationCertificatePassword = "***";
            }
            Log.Info($"Received requested configuration '{config.ToJson()}'");
            config.ProfileLink = originalProfileLink;
            config.Password = originalPassword;
            config.AuthenticationCertificatePassword = originalCertificatePassword;
            var res = _configureParser.ParseConfigureParams(config);

            // The reload follows parsing even when no parameter was accepted.
            await ReloadServiceAsync().ConfigureAwait(false);

            // The overall reply succeeds if at least one parse result succeeded, and only then is
            // the follow-up notice appended.
            var success = res.Any(result => result.Success);
            if (success)
            {
                res.Add(new ParseResultContract
                {
                    Success = true,
                    Response = "The client is going to apply the new configuration. Check client status to see the result."
                });
            }

            if (_configHandler.Suspended)
            {
                res.Add(new ParseResultContract
                {
                    Success = true,
                    Response = SuspendedMessage
                });
            }

            return new ConfigurationResponseContract
            {
                Success = success,
                Results = res
            };

        }

        [JsonRpcMethod("request-reload")]
        public async Task<GenericContract> RequestReload()
        {
            Log.Info("Received reload request");
            await ReloadServiceAsync().ConfigureAwait(false);
            return new GenericContract
            {
                Success = true,
                Message = _configHandler.Suspended ? SuspendedMessage : null
            };
        }

        private async Task ReloadServiceAsync()
        {
            await _configHandler.ReloadAsync().ConfigureAwait(false);
            Logout();
        }

        [JsonRpcMethod("get-status")]
        public StatusResponseContract GetStatus()
        {
            // Parameterless form for callers that send no status object; passing null makes the
            // handler include site details whenever the client is connected.
            return _configHandler.GetStatus(null);
        }

        [JsonRpcMethod("get-status", UseSingleObjectParameterDeserialization = true)]
        public StatusResponseContract GetStatus(StatusContract? statusContract)
        {
            Log.Debug($"Received requested status '{statusContract?.ToJson()}'");

            return _configHandler.GetStatus(statusContract);
        }

        [JsonRpcMethod("logout")]
        public abstract void Logout();
    }
}
