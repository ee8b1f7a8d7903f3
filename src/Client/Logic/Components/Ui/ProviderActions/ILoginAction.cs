/*
 * Login-specific action that adds authenticating and go-to-login flags, plus response handlers
 * that take an IConfiguratorManager.
 */
using System.Threading.Tasks;

using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface ILoginAction : IAction
{
    bool Authenticating { get; set; }

    bool GoToLogin { get; }

    Task PlapResponseAsync(IConfiguratorManager configurationManager);

    Task ServiceResponseAsync(IConfiguratorManager configurationManager);

    Task SubmitWithLinksAsync(bool goToLogin = false);
}
