using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// OpenID Connect provider: the browser signs in at <see cref="Issuer"/>; the ID token goes to the controller once,
    /// the refresh token (kept in secure storage) renews it without the browser.
    /// </summary>
    public class OidcProvider : IdentityProvider
    {
        public const string ProviderType = "Oidc";

        [JsonIgnore]
        public override string Type => ProviderType;

        [JsonIgnore]
        public string Issuer { get; private set; }

        [JsonIgnore]
        public string ClientId { get; private set; }

        [JsonIgnore]
        public string Scope { get; private set; }

        [JsonIgnore]
        public string IdToken { get; internal set; }

        [JsonIgnore]
        public string RefreshToken { get; set; }

        [JsonIgnore]
        public string Username { get; set; }

        [JsonIgnore]
        public bool HasTokens => !string.IsNullOrEmpty(IdToken);

        public void UpdateDetails(ProviderNameObject contract)
        {
            Issuer = contract.Issuer;
            ClientId = contract.ClientId;
            Scope = string.IsNullOrEmpty(contract.Scope) ? "openid profile offline_access" : contract.Scope;
        }

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            ControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectOidcLoginHandler(actionCenter, appSettings, controllerLoginApi, secureStorage,
                providerHandlerFactory, loginData, this);
        }

        public override void DiscardToken(bool force)
        {
            IdToken = null;
            if (force)
            {
                RefreshToken = null;
            }
        }
    }
}
