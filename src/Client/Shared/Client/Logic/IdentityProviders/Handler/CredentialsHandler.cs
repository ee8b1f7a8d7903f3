using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Credentials need no external token: the user types the password into the UI action.
    /// </summary>
    public class CredentialsHandler(CredentialProvider provider, bool isRemedy) : ProviderHandler(provider, isRemedy)
    {
        public override RenewUserAction CreateRenewAction() => new RenewCredentialsAction(Provider.Name);

        public override UserAction CreateEnterPasswordAction(string actionIdentifier, string message,
            RemedyProperties remedyProperties, string groupId)
        {
            return new EnterPasswordCredentialsAction(actionIdentifier, message, remedyProperties, groupId);
        }

        public override async Task<bool> RenewTokenAsync(Func<Task> onTokenReceivedAsync, Guid? liveAppInstance = null,
            bool switchUser = false, bool autoLogin = false)
        {
            await onTokenReceivedAsync().ConfigureAwait(false);
            return true;
        }
    }
}
