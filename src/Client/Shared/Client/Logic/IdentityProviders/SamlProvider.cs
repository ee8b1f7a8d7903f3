using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// SAML provider: the browser is sent to <see cref="RedirectUrl"/>; the IdP posts the SAML response
    /// (<see cref="Token"/>) back to the client, which hands it to the controller once.
    /// </summary>
    public class SamlProvider : IdentityProvider
    {
        public const string ProviderType = "Saml";

        [JsonIgnore]
        public override string Type => ProviderType;

        [JsonIgnore]
        public string Token { get; set; }

        [JsonPropertyName("redirectUrl")]
        public string RedirectUrl { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            ControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectSamlLoginHandler(actionCenter, appSettings, controllerLoginApi, providerHandlerFactory,
                loginData, this);
        }

        public override void DiscardToken(bool force)
        {
            Token = null;
        }
    }
}
