/*
 * Asks the user for a reason when a reason remedy arrives, and records a non-empty answer as a
 * device claim under the remedy's claim suffix before showing success feedback.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.UserAction;

public class ReasonRemedyHandler : UserActionLifeCycleHandler
{
    private readonly IDeviceClaimsHandler _claimsHandler;

    public ReasonRemedyHandler(UserActionLifeCycleLogic logic, IDeviceClaimsHandler claimsHandler) : base(logic) =>
        _claimsHandler = claimsHandler;

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not RemedyReason reason)
        {
            return;
        }

        var remedyProps = reason.RemedyProperties;
        var reasonAction = new ReasonAction(reason.ActionIdentifier, remedyProps.ClaimSuffix, reason.Message, remedyProps.DisplayName, reason.GroupId);
        await RequestActionAsync(reasonAction, props).ConfigureAwait(false);
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not ReasonAction reasonAction)
        {
            return;
        }

        // A null or empty reason sends the same action back for new input with the flag false, so
        // no claim is added until some text is entered.
        if (string.IsNullOrEmpty(reasonAction.Reason))
        {
            await Logic.RequestNewInputAsync(reasonAction, false).ConfigureAwait(false);
        }
        else
        {
            // The claim suffix is the one taken from the remedy properties when the action was
            // created in ConsumeAsync.
            _claimsHandler.AddReasonClaim(reasonAction.ClaimsSuffix, reasonAction.Reason);
            await ShowSuccessfulFeedbackAsync(action).ConfigureAwait(false);
        }
    }
    
}
