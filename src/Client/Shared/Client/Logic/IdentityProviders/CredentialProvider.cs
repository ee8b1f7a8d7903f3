using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Username and password provider. The credentials stay in memory for re-authentication.
    /// </summary>
    public class CredentialProvider : IdentityProvider, IRememberMe
    {
        public const string ProviderType = "Credentials";

        [JsonIgnore]
        public override string Type => ProviderType;

        [JsonIgnore]
        public Credentials Credentials { get; set; }

        [JsonPropertyName("rememberMe")]
        public bool RememberMe { get; set; }

        [JsonIgnore]
        public override bool RequireUiAction => Credentials == null || Credentials.IsNullOrEmpty();

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            ControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectCredentialsLoginHandler(actionCenter, appSettings, controllerLoginApi, secureStorage,
                settingsManager, loginData, this);
        }

        public override void DiscardToken(bool force)
        {
            if (force)
            {
                // the password is dropped; the username stays for the renewal (RenewTokenHandler: RenewCredentialsAction)
                Credentials = Credentials == null ? null : new Credentials(Credentials.Username, (string)null);
            }
        }
    }
}
