/*
 * Drives a SAML sign-in against the controller. Each input pass first fetches provider details
 * when no token is held, then tries a controller login. When that login fails, it starts a
 * provider handler whose token renewal calls back into this class. The callback sets
 * _tryProviderLogin and completes the pending task with NeedsProcessing, so the next
 * HandleInputAsync pass tries the controller login again and, if that also fails, ends the attempt
 * with an error and discards the token. _providerHandler and _tryProviderLogin carry state across
 * passes, and CleanUpAsync resets both when the handler finishes.
 */
using System.Diagnostics;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly SamlProvider _provider;

    /// <summary>
    /// Non-null while a provider flow is running; its presence selects the retry branch of
    /// HandleInputAsync instead of starting a new flow.
    /// </summary>
    private ProviderHandler? _providerHandler;
    /// <summary>
    /// Set once the provider handler has reported input; the next pass then treats a failed
    /// controller login as final instead of starting another provider flow.
    /// </summary>
    private bool _tryProviderLogin;

    public ConnectSamlLoginHandler(
        IActionCenter actionCenter,
        AppSettings appSettings,
        IControllerLoginApi loginApi,
        ProviderHandlerFactory providerHandlerFactory,
        LoginData loginData,
        SamlProvider provider)
        : base(actionCenter, appSettings, loginApi, loginData, new SamlAuthenticationDisplayMessages())
    {
        _providerHandlerFactory = providerHandlerFactory;
        _provider = provider;
    }

    protected override async Task HandleCancelAsync(ExternalLoginAction action)
    {
        // Cancel is acted on only while a provider flow is running and no token attempt is
        // pending; in every other case it does nothing.
        if (!_tryProviderLogin && action.LoginInProgress)
        {
            CleanProviderHandler();
            action.LoginInProgress = false;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    protected override Task DefaultActionDataAsync(ExternalLoginAction action)
    {
        action.Provider = _provider.Name;

        return Task.CompletedTask;
    }

    protected override Task CleanUpAsync(ExternalLoginAction action)
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
        _tryProviderLogin = false;

        return Task.CompletedTask;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        // Auto-login needs both the caller's permission and the AutoSaml setting.
        return allowAutoLogin && AppSettings.AutoSaml;
    }

    /// <summary>
    /// Nothing extra to clear, because the base already nulls ErrorMessage before each processing
    /// pass.
    /// </summary>
    protected override void RemoveErrorMessages(ExternalLoginAction action)
    {
    }

    async Task HandleExceptionsThatCanBeRetriedAsync(ExternalLoginAction action)
    {
        action.AutoLoginOngoing = true;
        // The authenticating flag lets this request through even while AutoLoginOngoing suppresses
        // ordinary input requests.
        await RequestNewInputAsync(action,true).ConfigureAwait(false);
    }

    protected override async Task HandleInputAsync(ExternalLoginAction action)
    {
        try
        {
            // Provider details are fetched only when no token is held, to get the redirect URL the
            // provider flow uses.
            if (string.IsNullOrEmpty(_provider.Token))
            {
                var contract = await FetchProviderDetailsAsync().ConfigureAwait(false);
                _provider.RedirectUrl = contract.RedirectUrl;
            }
        }
        catch (IOErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            // During auto-login the error is surfaced and rethrown to the auto-login caller;
            // otherwise the pass goes on into the login branches with the error message already
            // set.
            if (AutoLoginOngoing)
            {
                await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
                throw;
            }
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to download additional provider details: '{e.Message}'");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // Branch order matters: the second condition calls ValidateLoginAsync only when no handler
        // exists, and it runs even when _tryProviderLogin is set, in which case a failed login
        // lands in the last branch. Here a flow is already running and the user submitted again,
        // so the SAML handler retries rather than a second handler being created.
        if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
        {
            await RequestNewInputAsync(action).ConfigureAwait(false);
            try
            {
                ((SamlHandler)_providerHandler).Retry(_provider, action.LiveAppInstance);
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"SAML retry failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
        }
        else if (_providerHandler == null && !await ValidateLoginAsync(action) && !_tryProviderLogin)
        {
            // A false result that carries an error is a rejected login and stops here; without an
            // error the provider flow starts.
            if (action.ErrorMessage.HasError())
            {
                await RequestNewInputAsync(action).ConfigureAwait(false);
                return;
            }

            // Marked in progress before the handler starts, so HandleCancelAsync and the retry
            // branch can act on it.
            action.LoginInProgress = true;
            _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider, false);

            try
            {
                // The callback runs when the provider handler has input and switches this class to
                // the token attempt; failures caught below end the flow and clean up the handler.
                await _providerHandler.RenewTokenAsync(
                    async () => { await HandleSamlHandlerInputAsync(action).ConfigureAwait(false); },
                    action.LiveAppInstance, false, AutoLoginOngoing).ConfigureAwait(false);
            }
            catch (IOErrorMessageException e)
            {
                Log.Warn($"SAML login failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    action.AutoLoginOngoing = true;
                    await RequestNewInputAsync(action,true).ConfigureAwait(false);
                    throw;
                }

                action.LoginInProgress = false; 
                CleanProviderHandler();
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"SAML login failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                action.LoginInProgress = false;
                CleanProviderHandler();
            }

            // Reached both after RenewTokenAsync returns and after a handled failure, so the
            // action is requested again with its current error state.
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
        else if (_tryProviderLogin)
        {
            action.LoginInProgress = false;
            _tryProviderLogin = false;
            // A token attempt was made and the controller login still failed, so a generic error
            // is used if none was set, and the token is discarded without forcing.
            if (!action.ErrorMessage.HasError())
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
            }
            
            CleanProviderHandler();
            _provider.DiscardToken(force: false);
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Callback for the provider handler. Cleaning the handler here makes the next pass take the
    /// no-handler branch and try the controller login, and RequireProcessing completes the pending
    /// task with NeedsProcessing to trigger that pass.
    /// </summary>
    async Task HandleSamlHandlerInputAsync(ExternalLoginAction action)
    {
        _tryProviderLogin = true;
        action.LoginInProgress = false;
        CleanProviderHandler();
        await RequestNewInputAsync(action,true).ConfigureAwait(false);
        RequireProcessing();
    }

    void CleanProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }

    /// <summary>
    /// Returns true when the handler was finished, either logged in or moved to on-boarding OTP.
    /// False tells the caller to start or end the provider flow, with action.ErrorMessage set when
    /// a real error occurred.
    /// </summary>
    async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
    {
        try
        {
            await LoginAsync().ConfigureAwait(false);
            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            return true;
        }
        catch (HttpSeeOtherException)
        {
            // See Other sets no error message, so the caller starts the provider flow.
            return false;
        }
        catch (OnBoardingOtpException e)
        {
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            try
            {
                // Retries once with the username from the exception when the provider has none;
                // the retry does not recurse again once the provider holds that non-empty
                // username.
                if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_provider.Username))
                {
                    Log.Info("Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                    _provider.Username = e.Username;
                    return await ValidateLoginAsync(action);
                }
                // In every other case the handler ends in the OTP on-boarding state, which the
                // caller counts as success.
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
                return true;
            }
            catch (ErrorMessageException inner)
            {
                action.ErrorMessage = inner.ErrorMessage;
                return false;
            }
        }
        catch (IOErrorMessageException e) when (AutoLoginOngoing)
        {
            // This catch applies only during auto-login; the error is shown and then rethrown to
            // the auto-login caller.
            action.ErrorMessage = e.ErrorMessage;
            action.AutoLoginOngoing = true;
            await RequestNewInputAsync(action,true).ConfigureAwait(false);
            throw;
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            return false;
        }
    }
}
