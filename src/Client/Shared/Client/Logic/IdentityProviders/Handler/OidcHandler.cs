using System;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// OpenID Connect: obtains ID and refresh tokens from the issuer. The callback route of the browser flow, PKCE and
    /// the token exchange are not designed yet.
    /// </summary>
    public class OidcHandler : ProviderHandler
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;

        public OidcHandler(OidcProvider provider, bool isRemedy, ISecureStorage secureStorage,
            ExternalAuthenticationHandler externalAuthenticationHandler)
            : base(provider, isRemedy)
        {
            _secureStorage = secureStorage;
            _externalAuthenticationHandler = externalAuthenticationHandler;
        }

        public override RenewUserAction CreateRenewAction() => new RenewOidcTokenAction(Provider.Name);

        public override UserAction CreateEnterPasswordAction(string actionIdentifier, string message,
            RemedyProperties remedyProperties, string groupId)
        {
            return new EnterPasswordExternalAction(actionIdentifier, message, remedyProperties, Provider.Name, groupId);
        }

        public override Task<bool> RenewTokenAsync(Func<Task> onUserInputRequired, Guid? liveAppInstance = null,
            bool switchUser = false, bool autoLogin = false)
        {
            throw new NotImplementedException("OIDC token acquisition (browser callback, PKCE, token exchange) is not designed yet.");
        }

        public void Retry(bool switchUser, Guid? liveAppInstance)
        {
            throw new NotImplementedException("OIDC token acquisition (browser callback, PKCE, token exchange) is not designed yet.");
        }
    }
}
