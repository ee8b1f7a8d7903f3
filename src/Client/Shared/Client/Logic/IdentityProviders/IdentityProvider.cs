using System;
using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Base of the identity-provider model (credentials / certificate / SAML / OIDC), built from the controller's
    /// provider contract and stored with the profile. In JSON the kind is the discriminator "type", using the
    /// controller's provider type names.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(CredentialProvider), CredentialProvider.ProviderType)]
    [JsonDerivedType(typeof(CertificateProvider), CertificateProvider.ProviderType)]
    [JsonDerivedType(typeof(SamlProvider), SamlProvider.ProviderType)]
    [JsonDerivedType(typeof(OidcProvider), OidcProvider.ProviderType)]
    public abstract class IdentityProvider
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>The controller's provider type name, e.g. "Credentials".</summary>
        [JsonIgnore]
        public abstract string Type { get; }

        /// <summary>Whether a new claims token can only be obtained with the user's help (browser, PIN ...).</summary>
        [JsonIgnore]
        public virtual bool RequireUiAction => true;

        public abstract ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            ControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData);

        /// <summary>
        /// Drops the one-time authentication material after it was sent to the controller;
        /// <paramref name="force"/> also drops what could be reused (it was rejected).
        /// </summary>
        public virtual void DiscardToken(bool force)
        {
        }

        public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
        {
            IdentityProvider provider = contract.Type?.ToLowerInvariant() switch
            {
                "credentials" => new CredentialProvider(),
                "certificate" => new CertificateProvider { CertificatePriorities = contract.CertificatePriorities },
                "saml" => new SamlProvider { RedirectUrl = contract.RedirectUrl },
                "oidc" => new OidcProvider(),
                _ => null
            };

            if (provider == null)
            {
                Log.Warn($"Identity provider type '{contract.Type}' of {contract} is not supported.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }

            provider.Id = contract.Id;
            provider.Name = contract.Name;
            (provider as OidcProvider)?.UpdateDetails(contract);
            return provider;
        }

        public override string ToString()
        {
            return $"[{Type} provider '{Name}' {Id}]";
        }
    }
}
