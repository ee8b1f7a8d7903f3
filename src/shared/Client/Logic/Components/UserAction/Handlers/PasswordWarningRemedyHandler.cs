/*
 * Shows a password-expiration notice for each password warning consumable and dismisses it when
 * the user answers. ConsumeAsync turns the warning's message and expiry into a
 * PasswordExpirationAction, and ProcessAsync removes that request without further checks.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.UserAction;

public class PasswordWarningRemedyHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
{
    public override async Task ConsumeAsync(IConsumable consumable, ConsumableProperties props)
    {
        if (consumable is not PasswordWarningConsumable passwordWarning)
        {
            return;
        }

        var passwordExpiration = new PasswordExpirationAction(passwordWarning.Message, passwordWarning.Expires);
        await RequestActionAsync(passwordExpiration, props).ConfigureAwait(false);
    }
    
    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is PasswordExpirationAction passwordExpiration)
        {
            // Any answer counts as acknowledgement, so the request is simply removed.
            await Logic.RemoveRequestAsync(passwordExpiration).ConfigureAwait(false);
        }
    }
}
