using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction;

public class UnsupportedShortcutHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
{
    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties? props)
    {
        if (action is not UnsupportedShortcutConsumable consumable)
            return;

        var userAction = new UnsupportedShortcutAction(consumable.Source);
        userAction.OnDeactivateAsync += async () =>
        {
            await Logic.RemoveRequestAsync(userAction).ConfigureAwait(false);
        };
        await RequestActionAsync(userAction, props).ConfigureAwait(false);
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is UnsupportedShortcutAction)
        {
            await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
        }
    }
}
