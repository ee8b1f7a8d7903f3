/*
 * Drives on-boarding with a FIDO2 authenticator on top of the base login handler. CreateAsync
 * resets the FIDO2 handler before returning the instance. StartOtpTaskAsync starts authentication
 * and subscribes to status changes. HandleFido2StateChangeAsync turns each status into fields on
 * the stored action and logs in with the OTP once the authenticator succeeds. Failures are not
 * acted on at once but parked in _backToLoginError, and the next HandleInputAsync call decides
 * whether to restart, wait, return to login or finish. _action, _loginOngoing and
 * _backToLoginError are the state shared between the event callback and the input handler.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.App;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Login with an on-boarding OTP FIDO2.
    /// </summary>
    public class OnboardingOtpFido2LoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        private readonly Fido2Handler _fido2Handler;
        /// <summary>
        /// Set by the status callback or by the login attempt when on-boarding cannot continue;
        /// read and cleared at the end of HandleInputAsync.
        /// </summary>
        private ErrorMessage _backToLoginError;
        /// <summary>
        /// True while LoginWithOtpAsync waits on the login API, so HandleInputAsync ignores input
        /// during that window.
        /// </summary>
        private bool _loginOngoing;
        /// <summary>
        /// Captured when authentication starts so the parameterless status callback has an action
        /// to update; cleared by CleanUpAsync.
        /// </summary>
        private OnBoardingOtpAction _action;

        /// <summary>
        /// Private, so instances come only from CreateAsync, which performs the awaited reset a
        /// constructor cannot.
        /// </summary>
        private OnboardingOtpFido2LoginHandler(
            IActionCenter actionCenter,
            AppSettings appSettings,
            IControllerLoginApi controllerLoginApi,
            Fido2Handler fido2Handler,
            LoginData loginData) : base(actionCenter, appSettings, controllerLoginApi, loginData)
        {
            _fido2Handler = fido2Handler;
        }

        public static async Task<OnboardingOtpFido2LoginHandler> CreateAsync(
            IActionCenter actionCenter,
            AppSettings appSettings,
            IControllerLoginApi controllerLoginApi,
            Fido2Handler fido2Handler,
            LoginData loginData)
        {
            var instance = new OnboardingOtpFido2LoginHandler(actionCenter, appSettings, controllerLoginApi, fido2Handler, loginData);
            await instance._fido2Handler.ResetAsync().ConfigureAwait(false);
            return instance;
        }

        /// <summary>
        /// Returns false whatever the argument, so this handler never auto-logs in.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return false;
        }

        /// <summary>
        /// Left empty: no error fields are cleared by this handler here.
        /// </summary>
        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
        }

        protected override async Task CleanUpAsync(OnBoardingOtpAction action)
        {
            await _fido2Handler.CleanUpAsync().ConfigureAwait(false);
            _action = null;
        }

        /// <summary>
        /// Ends with the Login state and no error message, after releasing the FIDO2 handler.
        /// </summary>
        protected override async Task HandleCancelAsync(OnBoardingOtpAction action)
        {
            Log.Info("Cancelling on-boarding with FIDO2.");
            await _fido2Handler.CleanUpAsync().ConfigureAwait(false);
            await FinishAsync(LoginState.Login).ConfigureAwait(false);
        }

        protected override Task DefaultActionDataAsync(OnBoardingOtpAction action)
        {
            // Falls back to the default push message when no on-boarding message is set.
            action.Message = LoginData.OnBoardingOtpMessage ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.FIDO2 = true;

            // With a FIDO2 handler present, only the message and the FIDO2 flag are set; otherwise
            // the action is marked not supported with a platform error.
            if (!_fido2Handler.IsNull())
            {
                return Task.CompletedTask;
            }

            // Setting MFA status to not supported, and allow user to go back to login.
            action.NotSupported = _fido2Handler.IsNull();
            action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2UnsupportedPlatform);
            return Task.CompletedTask;
        }

        private async Task StartOtpTaskAsync(OnBoardingOtpAction action)
        {
            // Only a FIDO2 seed can start authentication; any other seed returns without storing
            // the action or subscribing.
            if (LoginData.OnBoardingOtpSeed is not FIDO2Otp fido2Request)
            {
                return;
            }

            _action = action;
            await _fido2Handler.InitiateAsync(fido2Request).ConfigureAwait(false);
            // Subscribes only after InitiateAsync has completed.
            _fido2Handler.OnStateChangeAsync += HandleFido2StateChangeAsync;
        }

        private async Task HandleFido2StateChangeAsync()
        {
            // Reset on every change so the PIN prompt shows only while the status is PinRequired.
            _action.FIDO2PinRequired = false;
            switch (_fido2Handler.Status)
            {
                case Fido2Status.PinRequired:
                {
                    _action.FIDO2PinRequired = true;
                    _action.ErrorMessage = _fido2Handler.Error.message;
                    break;
                }
                // Only recorded here; HandleInputAsync later sends the user back to login with
                // this message.
                case Fido2Status.Error:
                {
                    // On-boarding client would not be able to continue if login failed for FIDO2, i.e. go back to login.
                    _backToLoginError = new ErrorMessage(_fido2Handler.Error.message);
                    break;
                }
                case Fido2Status.Success:
                {
                    // Awaited so the login outcome is settled before the action is re-requested
                    // below.
                    await LoginWithOtpAsync().ConfigureAwait(false);
                    break;
                }
                case Fido2Status.WaitingForAuthenticator:
                {
                    if (!string.IsNullOrEmpty(_fido2Handler.Error.message))
                    {
                        _action.ErrorMessage = new ErrorMessage(_fido2Handler.Error.message);
                    }

                    break;
                }
                case Fido2Status.Inactive:
                default:
                {
                    break;
                }
            }

            // Every status, including Inactive, re-requests input so the UI shows the updated
            // action fields.
            await RequestNewInputAsync(_action).ConfigureAwait(false);
        }

        private async Task LoginWithOtpAsync()
        {
            _loginOngoing = true;
            try
            {
                if (_fido2Handler.Result is not null)
                {
                    // IsCanceled is passed as a delegate so the login call can poll cancellation
                    // while it runs.
                    await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, _fido2Handler.Result, _fido2Handler.IsCanceled);
                }
            }
            catch (NoEntitlementException)
            {
                // No entitlement to on-board.
                _backToLoginError = new ErrorMessage(DisplayMessages.NoEntitlementToken);
            }
            catch (ErrorMessageException e)
            {
                // On-boarding client would not be able to continue if login failed for FIDO2, i.e. go back to login.
                _backToLoginError = new ErrorMessage(e.Message);
            }
            catch (OnBoardingLoginException)
            {
                // Each of these expected failures becomes a back-to-login error instead of
                // propagating; other exceptions still pass out after the finally block.
                _backToLoginError = new ErrorMessage(DisplayMessages.OnBoardingLoginFailed);
            }
            finally
            {
                // Go to next processing step.
                _loginOngoing = false;
                // Runs after the flag is cleared, so the following HandleInputAsync no longer
                // treats login as ongoing.
                RequireProcessing();
            }
        }

        private Task GoBackToLoginAsync(ErrorMessage error)
        {
            return FinishAsync(new LoginHandlerResult(LoginState.Login, error));
        }

        /// <summary>
        /// The checks below run in order: unsupported, start or restart, busy, then outcome. The
        /// PIN is forwarded first so a restart already uses it.
        /// </summary>
        protected override async Task HandleInputAsync(OnBoardingOtpAction action)
        {
            // Forward PIN to FIDO2 handler.
            _fido2Handler.Pin = action.Fido2Pin;

            // The device does not support FIDO2.
            if (_fido2Handler.IsNull())
            {
                // Unsupported device: the action keeps the NotSupported state set by
                // DefaultActionDataAsync.
                return;
            }

            // Retry login.
            if (_fido2Handler.Status == Fido2Status.Inactive || _fido2Handler.IsCanceled())
            {
                // Inactive or canceled: re-request input, then start authentication with this
                // action. The early return skips the reset at the end.
                await RequestNewInputAsync(action).ConfigureAwait(false);
                await StartOtpTaskAsync(action).ConfigureAwait(false);
                return;
            }

            // Still on going. Should not allow user to do anything.
            if (_fido2Handler.IsActive() || _loginOngoing)
            {
                // Busy with the authenticator or the server login: ignore input, and skip the
                // reset so the running attempt is kept.
                return;
            }

            // There was an internal FIDO2 error, retry login.
            if (_backToLoginError is not null)
            {
                // A parked error takes priority over the current status.
                await GoBackToLoginAsync(_backToLoginError).ConfigureAwait(false);
            }
            else if (_fido2Handler.Status != Fido2Status.Success)
            {
                // Any non-success status without a parked error returns to login with the
                // handler's message, or a generic FIDO2 error when that is null.
                await GoBackToLoginAsync(new ErrorMessage(_fido2Handler.Error.message ?? DisplayMessages.FIDO2InternalError)).ConfigureAwait(false);
            }
            else
            {
                // Success!, try to finish on-boarding process.
                try
                {
                    // Success: finish as LoggingIn; if that throws ErrorMessageException, go back
                    // to login with its message.
                    await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
                }
                catch (ErrorMessageException e)
                {
                    await GoBackToLoginAsync(e.ErrorMessage).ConfigureAwait(false);
                }
            }

            // Reached after any of the three outcomes above. It resets the handler, parked error
            // and PIN so a later input starts from a clean state.
            await _fido2Handler.ResetAsync().ConfigureAwait(false);
            _backToLoginError = null;
            action.Fido2Pin = null;
        }
    }
}
