/*
 * Base for login actions. SubmitWithLinksAsync records GoToLogin before submitting through the
 * inherited processing flow, and Authenticating reads and writes Processing. PlapResponseAsync
 * forwards to ServiceResponseAsync, which throws ProviderNotSupportedException unless a subclass
 * overrides it.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class LoginAction : ProcessingAction, ILoginAction
    {
        public bool GoToLogin { get; private set; }
        public bool Authenticating { get => Processing; set => Processing = value; }

        public async Task SubmitWithLinksAsync(bool goToLogin = false)
        {
            GoToLogin = goToLogin;
            await SubmitWithProcessingAsync().ConfigureAwait(false);
        }

        public Task PlapResponseAsync(IConfiguratorManager configurationManager)
        {
            return ServiceResponseAsync(configurationManager);
        }

        public virtual Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            throw new ProviderNotSupportedException("Identity provider is not supported");
        }
    }
}
