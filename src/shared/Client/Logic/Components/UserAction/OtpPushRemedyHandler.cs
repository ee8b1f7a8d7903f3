/*
 * Handles OTP remedies. A consumed RemedyOtp becomes an OtpAction and is requested. Initiation
 * resolves an OTP seed for the provider and removes the action if none is found. Processing acts
 * only on actions whose Prioritized flag matches whether this handler is an MfaRenewalHandler.
 * Typed codes are validated directly. Push validation runs as a background task started on
 * activation; it re-enqueues the action when done, so that processing can collect the result.
 * Validation errors are written onto the action before new input is requested, and a RADIUS
 * reinitialization reruns the seed setup.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public partial class OtpRemedyHandler : UserActionLifeCycleHandler
    {
        public OtpRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        protected override async Task InitiateActionAsync(IUserAction action)
        {
            // A false result means no seed exists for the provider, so the action is removed as
            // cancelled.
            if (!await InitializeOtpSeedAsync(action as OtpAction))
            {
                await RemoveCancelledActionAsync(action).ConfigureAwait(false);
            }
        }

        public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            // Consumables other than RemedyOtp are ignored.
            if (action is RemedyOtp otp)
            {
                var otpNormalAction = new OtpAction(
                    otp.ActionIdentifier,
                    otp.Message,
                    otp.RemedyProperties,
                    otp.GroupId,
                    false);
                await RequestActionAsync(otpNormalAction, props).ConfigureAwait(false);
            }
        }

        protected async Task<bool> InitializeOtpSeedAsync(OtpAction action)
        {
            if (InitializeOtpSeed(action.RemedyProperties.ProviderId, out var otpSeed))
            {
                // The message is rebuilt from OriginalMessage, so a later reinitialization
                // replaces placeholders in the untouched text and not in an already filled-in one.
                action.Message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(
                    action.OriginalMessage,
                    otpSeed);
                action.Initializing = false;
                await otpSeed.InitializeActionAsync(action, this).ConfigureAwait(false);
                // FIDO2 is marked unsupported only when the logic's Fido2Handler IsNull and the
                // action has no group ids.
                if (action.IsFido2 && Logic.Fido2Handler.IsNull() && action.GroupIds.Count == 0)
                {
                    action.NotSupported = true;
                }
                await Logic.RequestNewInputAsync(action, false).ConfigureAwait(false);
                return true;
            }
            return false;
        }

        protected virtual bool InitializeOtpSeed(Guid providerId, out IOtpSeed? otpSeed)
        {
            return Logic.InitializeOtpSeed(providerId, out otpSeed);
        }

        internal Task RequestNewInputAsync(OtpAction action)
        {
            // Passes the action's current Processing flag on, unlike the calls that pass false
            // explicitly.
            return Logic.RequestNewInputAsync(action, action.Processing);
        }

        private async Task HandleOtpResultAsync(OtpAction action)
        {
            var otpInfo = new OtpRequestInformation(
                action.RemedyProperties,
                action.Otp!,
                action.RadiusState,
                action.Timeout,
                isPush: false,
                isFido2: false,
                sendPassword: false);

            try
            {
                await ValidateOtpAsync(otpInfo, action, () => false);
                await ShowSuccessfulFeedbackAsync(action).ConfigureAwait(false);
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.ExtraErrorMessage = e.ExtraErrorMessage;
                await Logic.RequestNewInputAsync(action, false).ConfigureAwait(false);
            }
            catch (Controller.Exceptions.RadiusReinitializeException e)
            {
                action.ExtraErrorMessage = new ErrorMessage(e.ExtraMessage);
                if (await InitializeOtpSeedAsync(action))
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
                }
                else
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                }
                await Logic.RequestNewInputAsync(action, false).ConfigureAwait(false);
            }
        }

        protected virtual async Task ValidateOtpAsync(OtpRequestInformation otpInfo, OtpAction otpAction, Func<bool> isCanceled)
        {
            await Logic.ValidateOtpAsync(otpInfo, isCanceled);
        }

        private async Task HandlePushResultAsync(OtpAction action)
        {
            // Proceeds only for a push task that is not cancelled and has a result. HasResult is
            // set just before the action is re-enqueued, so this skips an early or stale process
            // call.
            if (action.PushTask is not { Canceled: false, HasResult: true })
            {
                return;
            }
            try
            {
                // Awaiting the finished task rethrows its validation exception here. An
                // ErrorMessageException is shown to the user; any other exception propagates after
                // the finally.
                await action.PushTask.Task.ConfigureAwait(false);
                await ShowSuccessfulFeedbackAsync(action).ConfigureAwait(false);
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.ExtraErrorMessage = e.ExtraErrorMessage;
                action.Processing = false;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
            finally
            {
                // Clearing the task lets the next activation start a fresh push, because a null
                // task fails the running-task check.
                action.PushTask = null;
            }
        }

        internal void StartOtpTask(OtpAction action)
        {
            action.ResetEvents();

            action.OnActivateAsync += () =>
            {
                var pushTask = action.PushTask;
                // A task that is still running (not cancelled, no result) is left alone. A null,
                // cancelled or finished task is replaced by a new one.
                if (pushTask is { Canceled: false, HasResult: false })
                {
                    return Task.CompletedTask;
                }
                var newPushTask = new PushOtpTask();
                newPushTask.Task = Task.Run(async () =>
                {
                    try
                    {
                        var otpInfo = new OtpRequestInformation(
                            action.RemedyProperties,
                            "push",
                            null,
                            action.Timeout,
                            isPush: true,
                            isFido2: false,
                            action.SendPassword);
                        // The cancel check reads this task's own flag, which deactivation and
                        // cancel set.
                        await ValidateOtpAsync(otpInfo, action, () => newPushTask.Canceled);
                    }
                    finally
                    {
                        // A cancelled task is never re-enqueued, so its outcome is dropped.
                        // Otherwise HasResult is set before enqueueing, so ProcessAsync accepts
                        // it.
                        if (!newPushTask.Canceled)
                        {
                            newPushTask.HasResult = true;
                            Logic.EnqueueAction(action);
                        }
                    }
                });
                action.PushTask = newPushTask;
                return Task.CompletedTask;
            };

            action.OnDeactivateAsync += () =>
            {
                // A non-dismissable action keeps its push running through deactivation.
                if (!action.Dismissable)
                {
                    return Task.CompletedTask;
                }
                if (action.PushTask is not null)
                {
                    action.PushTask.Canceled = true;
                }
                action.PushTask = null;
                ResetConnection();
                return Task.CompletedTask;
            };

            action.OnUserInputAsync += async () =>
            {
                // Input that arrives while a push is running is only logged.
                if (action.PushTask is not null)
                {
                    Log.Info("Received retry while push is still running?");
                    return;
                }
                // Reruns the wiring on the same action, then marks it processing and passes that
                // flag along with the input request.
                StartOtpTask(action);
                action.Processing = true;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            };


            action.OnCancelAsync += async () =>
            {
                // With no push running, cancel removes the request. With one running, the push is
                // marked cancelled instead. Both paths then refresh the input before clearing the
                // task.
                if (action.PushTask is null)
                {
                    await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
                }
                if (action.PushTask is not null)
                {
                    action.PushTask.Canceled = true;
                }
                action.Processing = false;
                await RequestNewInputAsync(action).ConfigureAwait(false);
                action.PushTask = null;
            };
        }

        private void ResetConnection()
        {
            Logic.ResetConnection();
        }

        public override async Task ProcessAsync(IUserAction action)
        {
            // For example, a prioritized action reaching a plain OtpRemedyHandler gives true !=
            // false, so it returns. Only MfaRenewalHandler processes prioritized actions.
            if (action.Prioritized != (this is MfaRenewalHandler)) // 'XNOR'
            {
                return;
            }
            if (action is OtpAction otpAction)
            {
                if (otpAction.IsPush)
                {
                    await HandlePushResultAsync(otpAction).ConfigureAwait(false);
                }
                else if (!otpAction.IsFido2)
                {
                    await HandleOtpResultAsync(otpAction);
                }
            }
        }
    }
}
