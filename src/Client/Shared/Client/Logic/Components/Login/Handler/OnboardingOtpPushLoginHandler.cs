using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.App;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Push on-boarding: a background task waits for the push response, and the user's continue
    /// collects its outcome.
    /// </summary>
    public class OnboardingOtpPushLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        // If a push is in progress (code is null), but the user has sent a request
        // to cancel the process (Canceled = true) then the push task may not finish.
        private PushOtpTask _pushTask;
        
        public OnboardingOtpPushLoginHandler(IActionCenter actionCenter, AppSettings appSettings, ControllerLoginApi controllerLoginApi, LoginData loginData) : base(actionCenter, appSettings, controllerLoginApi, loginData)
        {
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return false;
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
        }

        protected override Task CleanUpAsync(OnBoardingOtpAction action)
        {
            // Clean up any previous task (ignores result).
            if (_pushTask != null)
            {
                // The task is flagged rather than awaited because it may still be blocked waiting
                // for the push. The flag also stops it from reporting a result.
                _pushTask.Canceled = true;
            }

            _pushTask = null;
            return Task.CompletedTask;
        }

        protected override async Task HandleCancelAsync(OnBoardingOtpAction action)
        {
            Log.Info("Cancelling on-boarding with Push.");

            // Clean up login data history.
            LoginApi.CleanUp();

            // Clean up any previous task (ignores result).
            if (_pushTask != null)
            {
                // With a live task, it is cancelled and the UI stops waiting before the handler
                // finishes; without one, the handler finishes directly.
                _pushTask.Canceled = true;
                _pushTask = null;
                action.WaitingPush = false;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }

            await FinishAsync(LoginState.Login).ConfigureAwait(false);
        }

        protected override Task DefaultActionDataAsync(OnBoardingOtpAction action)
        {
            // The Radius placeholder is removed, not filled. Only a null message falls back to the
            // default; an empty one stays empty.
            action.Message = LoginData.OnBoardingOtpMessage?.Replace(RadiusChallenge.RadiusMessagePlaceholder, string.Empty) ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.Push = true;
            action.WaitingPush = true; // Will be set to false when user tries to continue.

            // Initiate a Push task which will go in parallel and monitor the response.
            StartOtpTask();
            return Task.CompletedTask;
        }

        private void StartOtpTask()
        {
            // The lambda reads this local task rather than _pushTask, so its cancel flag stays
            // reachable after _pushTask is replaced or cleared.
            var pushTask = new PushOtpTask();
            pushTask.Task = Task.Run(async () =>
            {
                try
                {
                    // Will block here until the push response is received,
                    // or the user sends a request to cancel the login.
                    await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, "push", () => pushTask.Canceled).ConfigureAwait(false);
                }
                finally
                {
                    // There is no need to update UI if the login was cancelled.
                    if (!pushTask.Canceled)
                    {
                        // Set whether the login succeeded or threw. The exception stays in the
                        // task and surfaces when HandleInputAsync awaits it.
                        pushTask.HasResult = true;

                        // Ask for processing, this way user may continue login
                        // ASAP, rather than waiting for user's confirmed input.
                        RequireProcessing();
                    }
                }
            });
            _pushTask = pushTask;
        }

        protected override async Task HandleInputAsync(OnBoardingOtpAction action)
        {
            // A null task also follows every finished outcome below, because the finally block
            // clears it; the next input then starts a new push.
            if (_pushTask == null)
            {
                // Push task failed to start (probably some internal error). Retry.
                StartOtpTask();
                action.WaitingPush = true;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
            else if (_pushTask != null && !_pushTask.HasResult)
            {
                // Push task started, but it is still waiting.
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
            else
            {
                // User has pressed continue, but the login process is paused.
                // User should not be able to request a new push after this point,
                // nor should user be able to cancel the process.
                action.WaitingPush = false;
                try
                {
                    // We should not continue if the push task failed.
                    await _pushTask.Task.ConfigureAwait(false);
                    try
                    {
                        // Successful Push notification, attempt to finish the on-boarding process.
                        await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
                    }
                    catch (ErrorMessageException e)
                    {
                        // Go back to login if last succeed token from on-boarding cannot be used to complete login.
                        await GoBackToLoginAsync(e.ErrorMessage).ConfigureAwait(false);
                    }
                }
                catch (ErrorMessageException e)
                {
                    // The user stays on this page. Because _pushTask is cleared in the finally
                    // block, the next input starts a new push.
                    action.ErrorMessage = e.ErrorMessage;
                    action.ExtraErrorMessage = e.ExtraErrorMessage;
                    // Ask for another input, which will re-start
                    // the background Push task.
                    await RequestNewInputAsync(action).ConfigureAwait(false);
                }
                catch (HttpPreconditionFailedException)
                {
                    await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingFailedError)).ConfigureAwait(false);
                }
                catch (OnBoardingLoginException)
                {
                    await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed)).ConfigureAwait(false);
                }
                catch (NoEntitlementException)
                {
                    // No entitlement to on-board.
                    await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.NoEntitlementToken)).ConfigureAwait(false);
                }
                finally
                {
                    // Cleared on every outcome, including success and the return to login.
                    _pushTask = null;
                }
            }
        }

        private async Task GoBackToLoginAsync(ErrorMessage error)
        {
            // Clears the login API history before leaving, as HandleCancelAsync does.
            LoginApi.CleanUp();
            await FinishAsync(new LoginHandlerResult(LoginState.Login, error)).ConfigureAwait(false);
        }
    }
}
