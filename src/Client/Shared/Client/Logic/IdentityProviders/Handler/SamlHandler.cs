using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Types;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// SAML: sends the browser (through the UI) to the IdP and waits for the SAML response on the local listener.
    /// </summary>
    public class SamlHandler : ProviderHandler
    {
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private Func<Task> _onTokenReceivedAsync;

        public SamlHandler(SamlProvider provider, bool isRemedy, ExternalAuthenticationHandler externalAuthenticationHandler)
            : base(provider, isRemedy)
        {
            _externalAuthenticationHandler = externalAuthenticationHandler;
        }

        private SamlProvider SamlProvider => (SamlProvider)Provider;

        public override RenewUserAction CreateRenewAction() => new RenewSamlTokenAction(Provider.Name);

        public override UserAction CreateEnterPasswordAction(string actionIdentifier, string message,
            RemedyProperties remedyProperties, string groupId)
        {
            return new EnterPasswordExternalAction(actionIdentifier, message, remedyProperties, Provider.Name, groupId);
        }

        public override Task<bool> RenewTokenAsync(Func<Task> onTokenReceivedAsync, Guid? liveAppInstance = null,
            bool switchUser = false, bool autoLogin = false)
        {
            _onTokenReceivedAsync = onTokenReceivedAsync;
            SamlProvider.Token = null;
            _externalAuthenticationHandler.WaitForSamlToken(HandleSamlTokenAsync);
            Retry(SamlProvider, liveAppInstance);
            return Task.FromResult(false);
        }

        /// <summary>
        /// Sends the IdP link to the UI (again).
        /// </summary>
        public void Retry(SamlProvider provider, Guid? liveAppInstance)
        {
            if (string.IsNullOrEmpty(provider.RedirectUrl))
            {
                Log.Warn($"No SAML redirect URL known for {provider}.");
                throw new ErrorMessageException(DisplayMessages.SamlFailed);
            }

            Log.Info($"Opening SAML sign-in of {provider} in the browser.");
            _externalAuthenticationHandler.OpenLink(provider.RedirectUrl, liveAppInstance);
        }

        private async Task HandleSamlTokenAsync(SamlTokenContract contract)
        {
            Log.Info($"Received SAML response for {Provider}.");
            SamlProvider.Token = contract.SAMLResponse;
            var onTokenReceivedAsync = _onTokenReceivedAsync;
            if (onTokenReceivedAsync != null)
            {
                await onTokenReceivedAsync().ConfigureAwait(false);
            }
        }

        public override void CleanUp()
        {
            _externalAuthenticationHandler.StopWaitingForSamlToken(HandleSamlTokenAsync);
            _onTokenReceivedAsync = null;
        }
    }
}
