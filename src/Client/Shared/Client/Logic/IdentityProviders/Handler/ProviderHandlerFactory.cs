using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Creates the <see cref="ProviderHandler"/> that fits an identity provider.
    /// </summary>
    public class ProviderHandlerFactory
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private readonly AppSettings _appSettings;
        private readonly ISettingsManager _settingsManager;

        public ProviderHandlerFactory(ISecureStorage secureStorage,
            ExternalAuthenticationHandler externalAuthenticationHandler, AppSettings appSettings,
            ISettingsManager settingsManager)
        {
            _secureStorage = secureStorage;
            _externalAuthenticationHandler = externalAuthenticationHandler;
            _appSettings = appSettings;
            _settingsManager = settingsManager;
        }

        public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool isRemedy)
        {
            switch (provider)
            {
                case CredentialProvider credentialProvider:
                    return new CredentialsHandler(credentialProvider, isRemedy);
                case CertificateProvider certificateProvider:
                    return new CertificateHandler(certificateProvider, isRemedy);
                case SamlProvider samlProvider:
                    return new SamlHandler(samlProvider, isRemedy, _externalAuthenticationHandler);
                case OidcProvider oidcProvider:
                    return new OidcHandler(oidcProvider, isRemedy, _secureStorage, _externalAuthenticationHandler);
                default:
                    Log.Warn($"No provider handler for {provider?.ToString() ?? "no provider"}.");
                    return null;
            }
        }
    }
}
