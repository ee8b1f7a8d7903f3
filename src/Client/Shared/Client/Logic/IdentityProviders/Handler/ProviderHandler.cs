using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Obtains a new token for one identity provider, possibly with the user's help (browser, password, PIN), and
    /// creates the UI actions for renewing the claims token or re-entering the password (remedy).
    /// </summary>
    public abstract class ProviderHandler
    {
        protected ProviderHandler(IdentityProvider provider, bool isRemedy)
        {
            Provider = provider;
            IsRemedy = isRemedy;
        }

        public IdentityProvider Provider { get; }

        protected bool IsRemedy { get; }

        public virtual void CleanUp()
        {
        }

        public abstract RenewUserAction CreateRenewAction();

        public abstract UserAction CreateEnterPasswordAction(string actionIdentifier, string message,
            RemedyProperties remedyProperties, string groupId);

        /// <summary>
        /// Starts obtaining a new token. <paramref name="onTokenReceivedAsync"/> runs once the provider holds the new
        /// token (e.g. the browser delivered it).
        /// </summary>
        /// <returns>true if the provider already holds the new token when the call returns</returns>
        public abstract Task<bool> RenewTokenAsync(Func<Task> onTokenReceivedAsync, Guid? liveAppInstance = null,
            bool switchUser = false, bool autoLogin = false);
    }
}
