/*
 * A login action that also exposes a read-only RememberMe choice.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface IAuthenticationsAction : ILoginAction
{
    bool RememberMe { get; }
}
