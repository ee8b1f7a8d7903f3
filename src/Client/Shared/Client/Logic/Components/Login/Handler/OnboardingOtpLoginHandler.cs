/*
 * Handles on-boarding where the user types a one-time code. DefaultActionDataAsync prepares the
 * prompt, replaces the RADIUS placeholder only when a custom message exists, and lets the seed add
 * its own fields. HandleInputAsync sends the code and then does one of three things: finishes the
 * login, returns to the login screen with a message, or shows the error and asks for the code
 * again. A RADIUS reinitialization replaces the seed in LoginData before asking again.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.App;
using Shared.Client.Resources;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Login with an on-boarding OTP other than optional Push.
    /// </summary>
    public class OnboardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        public OnboardingOtpLoginHandler(IActionCenter actionCenter, AppSettings appSettings, ControllerLoginApi controllerLoginApi, LoginData loginData) : base(actionCenter, appSettings, controllerLoginApi, loginData)
        {
        }

        /// <summary>
        /// Returns false whatever the argument, so this handler never auto-logs in.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return false;
        }

        /// <summary>
        /// Clears any one time login related error messages.
        /// </summary>
        /// <param name="action"></param>
        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
            // Only ExtraErrorMessage is cleared here; ErrorMessage is left as it is.
            action.ExtraErrorMessage = null;
        }

        /// <summary>
        /// Default on-boarding login handler uses code from user.
        /// </summary>
        /// <param name="action"></param>
        protected override Task HandleCancelAsync(OnBoardingOtpAction action)
        {
            // Cancel ends with the Login state and no error message.
            return FinishAsync(LoginState.Login);
        }

        protected override Task DefaultActionDataAsync(OnBoardingOtpAction action)
        {
            var message = DisplayMessages.DefaultOnBoardingOtpMessage;
            // A null or empty custom message keeps the default text; placeholder replacement
            // applies only to custom text.
            if (!string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage))
            {
                message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(LoginData.OnBoardingOtpMessage, LoginData.OnBoardingOtpSeed);
            }

            action.Message = message;
            // A null seed adds no fields.
            LoginData.OnBoardingOtpSeed?.DefaultActionData(action);
            return Task.CompletedTask;
        }

        protected override async Task HandleInputAsync(OnBoardingOtpAction action)
        {
            // Set empty string if user has not entered Otp code.
            action.Otp ??= "";

            // Attempt login with one time password when on-boarding.
            try
            {
                // The cancellation delegate always returns false, so this attempt cannot be
                // cancelled from here; an empty string is sent if nothing was entered.
                await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, action.Otp, () => false);
                try
                {
                    // The code was accepted. Finish as LoggingIn, and if finishing throws
                    // ErrorMessageException, go back to login with its message.
                    await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
                }
                catch (ErrorMessageException e)
                {
                    await GoBackToLoginAsync(e.ErrorMessage).ConfigureAwait(false);
                }

                // Skips the re-request at the end once the handler has finished.
                return;
            }
            catch (ErrorMessageException e)
            {
                // Recoverable failure: show both messages and fall through to ask for the code
                // again.
                action.ErrorMessage = e.ErrorMessage;
                action.ExtraErrorMessage = e.ExtraErrorMessage;
            }
            catch (OnBoardingLoginException)
            {
                // Ends the handler on the login screen; no new code is requested.
                await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed)).ConfigureAwait(false);
                return;
            }
            catch (HttpPreconditionFailedException)
            {
                await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.OnBoardingFailedError)).ConfigureAwait(false);
                return;
            }
            catch (RadiusReinitializeException e)
            {
                // Messages are set before the seed is rebuilt, so the user sees them even if
                // rebuilding fails.
                action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
                action.ExtraErrorMessage = new ErrorMessage(e.ExtraMessage);
                try
                {
                    // If this throws ErrorMessageException, the old seed stays and the user is
                    // still asked for a new code.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                }
                catch (ErrorMessageException)
                {
                    // Ignore
                }
            }
            catch (NoEntitlementException)
            {
                // No entitlement to on-board.
                await GoBackToLoginAsync(new ErrorMessage(DisplayMessages.NoEntitlementToken)).ConfigureAwait(false);
                return;
            }
            // Always request new otp code input.
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }

        /// <summary>
        /// Ends the handler in the Login state, carrying the given error to the login screen.
        /// </summary>
        private Task GoBackToLoginAsync(ErrorMessage error)
        {
            return FinishAsync(new LoginHandlerResult(LoginState.Login, error));
        }
    }
}
