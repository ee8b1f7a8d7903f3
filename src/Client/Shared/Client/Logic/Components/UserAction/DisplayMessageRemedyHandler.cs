/*
 * Turns each RemedyDisplayMessage consumable into a DisplayMessageAction that carries its action
 * identifier, message and group id, and requests that action with the incoming properties. When
 * such an action later comes back for processing, its request is removed. Any other consumable or
 * action type is ignored.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction;

public class DisplayMessageRemedyHandler : UserActionLifeCycleHandler {

    public DisplayMessageRemedyHandler(UserActionLifeCycleLogic logic)
        : base(logic) {
    }

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props) {
        if (action is RemedyDisplayMessage displayMessage) {
            var displayMessageAction = new DisplayMessageAction(displayMessage.ActionIdentifier, displayMessage.Message, displayMessage.GroupId);
            await RequestActionAsync(displayMessageAction, props).ConfigureAwait(false);
        }
    }

    public override async Task ProcessAsync(IUserAction action) {
        if (action is DisplayMessageAction) {
            // Processing a shown message only retires its request.
            await Logic.RemoveRequestAsync(action);
        }
    }

}
