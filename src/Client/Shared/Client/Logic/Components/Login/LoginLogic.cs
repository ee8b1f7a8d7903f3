using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// Drives the login of a session: runs the login handler of the identity provider (auto-login first when
    /// allowed, else waiting for the user's input), then the on-boarding OTP handler when the controller asks for
    /// it, until the handlers report that the user is logged in. The handlers wait for the user, so they run in the
    /// background and <see cref="ProcessAsync"/> only checks for their result on every tick.
    /// An auto-login that cannot reach the controller is retried with back-off until the user cancels it.
    /// </summary>
    public class LoginLogic : IAsyncDisposable
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly LoginData _loginData;
        private readonly IActionCenter _actionCenter;
        private readonly Func<bool> _autoLoginEnabledProvider;
        private readonly bool _keepActionData;

        private ILoginHandler _loginHandler;
        private Task<LoginHandlerResult> _pendingResult;
        private volatile bool _autoLoginCancelled;
        private int _autoLoginAttempts;
        private DateTimeOffset? _autoLoginRetryAt;
        private ErrorMessage _autoLoginError;
        private bool _loggedIn;

        public LoginLogic(LoginHandlerFactory loginHandlerFactory, ControllerLoginApi controllerLoginApi,
            LoginData loginData, IActionCenter actionCenter, Func<bool> autoLoginEnabledProvider, bool keepActionData)
        {
            _loginHandlerFactory = loginHandlerFactory;
            _controllerLoginApi = controllerLoginApi;
            _loginData = loginData;
            _actionCenter = actionCenter;
            _autoLoginEnabledProvider = autoLoginEnabledProvider;
            _keepActionData = keepActionData;
            _actionCenter.OnAutoLoginCancelledAsync += HandleAutoLoginCancelledAsync;
        }

        /// <summary>
        /// Advances the login. Returns true once the user is logged in.
        /// </summary>
        /// <param name="logoutErrorMessage">Why the previous session ended; shown with the login request.</param>
        /// <param name="removeCredentials">The previous session ended with removing the credentials: no auto-login.</param>
        /// <param name="currentTime">Current time, for auto-login retries.</param>
        public async Task<bool> ProcessAsync(ErrorMessage logoutErrorMessage, bool removeCredentials, Time currentTime)
        {
            if (_loggedIn)
            {
                return true;
            }

            if (_pendingResult == null)
            {
                await StartOrRetryAsync(logoutErrorMessage, removeCredentials, currentTime).ConfigureAwait(false);
                return false;
            }

            if (!_pendingResult.IsCompleted)
            {
                return false;
            }

            var pending = _pendingResult;
            _pendingResult = null;

            LoginHandlerResult result;
            try
            {
                result = await pending.ConfigureAwait(false);
            }
            catch (IOErrorMessageException e)
            {
                // Only an auto-login lets this through: the controller could not be reached.
                _autoLoginError = e.ErrorMessage;
                _autoLoginAttempts++;
                var delay = Time.ComputeBackoff(_autoLoginAttempts);
                _autoLoginRetryAt = currentTime.ToDateTimeOffset() + delay;
                Log.Info($"Auto-login failed: '{e.Message}'. Retrying in {delay.TotalSeconds:F0} seconds.");
                return false;
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"Login failed: '{e.Message}'.");
                await StartManualLoginAsync(e.ErrorMessage, null).ConfigureAwait(false);
                return false;
            }
            catch (Exception e) when (e is not InvalidOperationException)
            {
                Log.Error($"Login failed unexpectedly: {e}");
                await StartManualLoginAsync(new ErrorMessage(DisplayMessages.InternalError), null).ConfigureAwait(false);
                return false;
            }

            return await HandleResultAsync(result).ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync()
        {
            _actionCenter.OnAutoLoginCancelledAsync -= HandleAutoLoginCancelledAsync;
            await DisposeHandlerAsync().ConfigureAwait(false);
            _pendingResult = null;
        }

        private async Task StartOrRetryAsync(ErrorMessage logoutErrorMessage, bool removeCredentials, Time currentTime)
        {
            if (_loginHandler == null)
            {
                _loginHandler = _loginHandlerFactory.CreateFromProvider(_loginData);
                var allowAutoLogin = !removeCredentials && !_autoLoginCancelled && _autoLoginEnabledProvider();
                Log.Debug($"Starting login (auto-login allowed: {allowAutoLogin}).");
                var handler = _loginHandler;
                _pendingResult = Task.Run(() => AutoLoginOrStartAsync(handler, allowAutoLogin, logoutErrorMessage));
                return;
            }

            // The handler is kept while waiting for the next auto-login attempt, so its request stays visible.
            if (_autoLoginCancelled || !_autoLoginEnabledProvider())
            {
                Log.Info("Auto-login cancelled.");
                _autoLoginRetryAt = null;
                await StartManualLoginAsync(_autoLoginError, logoutErrorMessage).ConfigureAwait(false);
                return;
            }

            if (_autoLoginRetryAt.HasValue && currentTime.ToDateTimeOffset() < _autoLoginRetryAt.Value)
            {
                return;
            }

            Log.Info($"Retrying auto-login (attempt {_autoLoginAttempts + 1}).");
            _autoLoginRetryAt = null;
            var retryHandler = _loginHandler;
            _pendingResult = Task.Run(() => AutoLoginOrStartAsync(retryHandler, true, logoutErrorMessage));
        }

        private async Task<LoginHandlerResult> AutoLoginOrStartAsync(ILoginHandler handler, bool allowAutoLogin,
            ErrorMessage logoutErrorMessage)
        {
            var (autoLoggedIn, result) = await handler.AutoLoginAsync(allowAutoLogin).ConfigureAwait(false);
            if (autoLoggedIn)
            {
                // A result that arrives after the user cancelled the auto-login is not taken: back to the login request.
                return _autoLoginCancelled ? new LoginHandlerResult(LoginState.Login) : result;
            }

            // Shows the login request (with the auto-login error, if any) and waits for the user.
            return await handler.StartAsync(result?.ErrorMessage, logoutErrorMessage).ConfigureAwait(false);
        }

        private async Task<bool> HandleResultAsync(LoginHandlerResult result)
        {
            Log.Debug($"Login handler finished with '{result.LoginState}'.");
            switch (result.LoginState)
            {
                case LoginState.LoggingIn:
                    Log.Info("Logged in.");
                    _loggedIn = true;
                    _actionCenter.OnAutoLoginCancelledAsync -= HandleAutoLoginCancelledAsync;
                    await DisposeHandlerAsync().ConfigureAwait(false);
                    return true;

                case LoginState.NeedsProcessing:
                    var handler = _loginHandler;
                    _pendingResult = Task.Run(() => handler.ProcessAsync());
                    return false;

                case LoginState.OnBoardingOtp:
                    await DisposeHandlerAsync().ConfigureAwait(false);
                    _loginHandler = await _loginHandlerFactory.CreateOnBoardingOtpLoginHandlerAsync(_loginData)
                        .ConfigureAwait(false);
                    var otpHandler = _loginHandler;
                    _pendingResult = Task.Run(() => otpHandler.StartAsync());
                    return false;

                case LoginState.Login:
                    await StartManualLoginAsync(result.ErrorMessage, null).ConfigureAwait(false);
                    return false;

                default:
                    // The handler was closed: start over.
                    await DisposeHandlerAsync().ConfigureAwait(false);
                    return false;
            }
        }

        private async Task StartManualLoginAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage)
        {
            await DisposeHandlerAsync().ConfigureAwait(false);
            _pendingResult = StartNewHandlerAsync(errorMessage, logoutErrorMessage);
        }

        private Task<LoginHandlerResult> StartNewHandlerAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage)
        {
            _loginHandler = _loginHandlerFactory.CreateFromProvider(_loginData);
            var handler = _loginHandler;
            return Task.Run(() => handler.StartAsync(errorMessage, logoutErrorMessage));
        }

        private async Task DisposeHandlerAsync()
        {
            var handler = _loginHandler;
            _loginHandler = null;
            if (handler != null)
            {
                await handler.DisposeAsync().ConfigureAwait(false);
            }
        }

        private Task HandleAutoLoginCancelledAsync()
        {
            Log.Info("Auto-login cancelled by the user.");
            _autoLoginCancelled = true;
            return Task.CompletedTask;
        }
    }
}
