/*
 * Connects an OTP action to the shared FIDO2 handler. Activation subscribes to the handler's state
 * changes and starts the request. Deactivation and cancellation stop the request and unsubscribe.
 * User input either supplies a PIN or restarts the request. Each state change maps the FIDO2
 * status onto the action's error and support fields and then asks for new input. A success status
 * sends the FIDO2 result for OTP validation and cleans up the handler afterwards.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction;

public partial class OtpRemedyHandler : UserActionLifeCycleHandler
{
    private Fido2Handler Fido2Handler => Logic.Fido2Handler;

    internal void StartFido2OtpTask(OtpAction action, FIDO2Otp fido2Request)
    {
        action.Processing = false;
        action.ResetEvents();
        action.OnUserInputAsync += async () =>
        {
            Log.Info("Got FIDO2 remedy user input.");
            action.Processing = false;
            // While the handler waits for a PIN, the input is handed over as that PIN and the
            // request is not restarted.
            if (Fido2Handler.Status == Fido2Status.PinRequired)
            {
                Fido2Handler.Pin = action.Fido2Pin;
                return;
            }

            // Any other answer runs the request (again), as a new activation does.
            await action.DeactivateAsync().ConfigureAwait(false);
            await action.ActivateAsync().ConfigureAwait(false);
        };

        // Subscription and removal both go through this local function, so the delegate removed on
        // deactivation or cancel equals the one added for this action.
        Task HandleStateChangeAsync() => HandleFido2StateChangeAsync(action);

        action.OnActivateAsync += async () =>
        {
            Log.Info("Activating FIDO2 remedy.");
            // Subscribing before InitiateAsync means state changes raised while the request starts
            // already reach this action.
            Fido2Handler.OnStateChangeAsync += HandleStateChangeAsync;
            await Fido2Handler.InitiateAsync(fido2Request).ConfigureAwait(false);
        };

        action.OnDeactivateAsync += () =>
        {
            Log.Info("Deactivating FIDO2 remedy.");
            Fido2Handler.Cancel();
            Fido2Handler.OnStateChangeAsync -= HandleStateChangeAsync;
            return Task.CompletedTask;
        };

        action.OnCancelAsync += async () =>
        {
            Log.Info("Cancelling FIDO2 remedy.");
            Fido2Handler.Cancel();
            Fido2Handler.OnStateChangeAsync -= HandleStateChangeAsync;
            // Unlike deactivation, cancelling also removes the action from the pending requests.
            await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
        };
    }

    private async Task HandleFido2StateChangeAsync(OtpAction action)
    {
        // Cleared on every change, so the flag is true only while the status is PinRequired.
        action.Fido2PinRequired = false;
        switch (Fido2Handler.Status)
        {
            case Fido2Status.PinRequired:
                action.Fido2PinRequired = true;
                action.ErrorMessage = Fido2Handler.Error.message;
                break;
            case Fido2Status.Success:
                await LoginWithOtpAsync(action);
                break;
            // Waiting for the authenticator reads its message and not-supported flag from Error,
            // in the same way as a failure.
            case Fido2Status.WaitingForAuthenticator:
            case Fido2Status.Error:
            {
                var (message, notSupported) = Fido2Handler.Error;
                action.NotSupported = notSupported;
                action.ErrorMessage = new ErrorMessage(message);
                break;
            }
            case Fido2Status.Inactive:
            default:
                break;
        }

        // Runs for every status, including after Success, so the shown input reflects whatever the
        // action now holds.
        await RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private async Task LoginWithOtpAsync(OtpAction action)
    {
        try
        {
            var otpRequestInformation = new OtpRequestInformation(
                action.RemedyProperties,
                Fido2Handler.Result,
                null,
                action.Timeout,
                isPush: false,
                isFido2: true,
                action.SendPassword);
            // The FIDO2 handler's IsCanceled is passed as the cancel check, so validation can see
            // a cancel of the handler.
            await ValidateOtpAsync(otpRequestInformation, action, Fido2Handler.IsCanceled);
            await ShowSuccessfulFeedbackAsync(action).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = new ErrorMessage(e.Message);
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
        finally
        {
            // Cleanup runs whether validation succeeded or threw; exceptions other than
            // ErrorMessageException still propagate after it.
            await Fido2Handler.CleanUpAsync().ConfigureAwait(false);
        }
    }
}
