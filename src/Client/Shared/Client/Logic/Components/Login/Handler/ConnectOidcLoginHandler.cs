/*
 * Runs an OIDC login. It reads the refresh token stored as JSON for the provider and fetches
 * provider details while no tokens exist. When the controller login cannot yet succeed, it starts
 * a ProviderHandler from the factory to renew tokens, then validates them with LoginAsync and
 * FinishAsync. The fields _providerHandler, _tryProviderLogin, _switchUser and _blockRetry carry
 * the state of this external flow across repeated HandleInputAsync calls. _tryProviderLogin is set
 * when the handler calls back, and _blockRetry is held during a renewal to stop resubmissions from
 * triggering Retry. Auto-login needs both the caller's permission and AppSettings.AutoSaml.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectOidcLoginHandler(
    IActionCenter actionCenter,
    AppSettings appSettings,
    IControllerLoginApi controllerLoginApi,
    ISecureStorage secureStorage,
    ProviderHandlerFactory providerHandlerFactory,
    LoginData loginData,
    OidcProvider provider)
    : ConnectLoginHandler<ExternalLoginAction>(actionCenter, appSettings, controllerLoginApi, loginData, new OidcAuthenticationDisplayMessages())
{
    private readonly ISecureStorage _secureStorage = secureStorage;
    private readonly ProviderHandlerFactory _providerHandlerFactory = providerHandlerFactory;
    private readonly OidcProvider _provider = provider;

    private ProviderHandler? _providerHandler;
    private bool _tryProviderLogin;
    private bool _switchUser;

    private bool _blockRetry;

    protected override async Task HandleCancelAsync(ExternalLoginAction action)
    {
        // Cancel does nothing once the provider has called back (_tryProviderLogin) or when no
        // login is in progress. Otherwise it drops the handler and asks for input.
        if (_tryProviderLogin || !action.LoginInProgress) 
            return;
        CleanProviderHandler();
        action.LoginInProgress = false;
        await RequestNewInputAsync(action, false).ConfigureAwait(false);
    }

    protected override Task DefaultActionDataAsync(ExternalLoginAction action)
    {
        try
        {
            // A stored value that is not well-formed raises FormatException, which is only logged,
            // leaving the action's username and the provider's refresh token unchanged.
            var oidcRefreshToken =
                OidcRefreshToken.CreateFromJson(_secureStorage.FetchOidcRefreshToken(_provider.Name));
            action.Username = oidcRefreshToken?.Username;
            action.Provider = _provider.Name;
            _provider.RefreshToken = oidcRefreshToken?.RefreshToken;
        }
        catch (FormatException)
        {
            Log.Warn("Stored RefreshToken not properly formatted.");
        }

        return Task.CompletedTask;
    }

    protected override Task CleanUpAsync(ExternalLoginAction action)
    {
        // Resets the handler and the pending provider-login flag but leaves _switchUser and
        // _blockRetry as they are.
        _providerHandler?.CleanUp();
        _providerHandler = null;
        _tryProviderLogin = false;
        return Task.CompletedTask;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && AppSettings.AutoSaml;

    protected override void RemoveErrorMessages(ExternalLoginAction action)
    {
        // Nothing to do here.
    }

    /// <summary>
    /// Callers rethrow after this, so the auto-login caller sees the failure after the UI has been
    /// asked for input.
    /// </summary>
    private async Task HandleExceptionsThatCanBeRetriedAsync(ExternalLoginAction action)
    {
        action.AutoLoginOngoing = true;
        await RequestNewInputAsync(action, true).ConfigureAwait(false);
    }
    
    protected override async Task HandleInputAsync(ExternalLoginAction action)
    {
        try
        {
            // Provider details are only fetched while the provider has no tokens.
            if (!_provider.HasTokens)
            {
                var contract = await FetchProviderDetailsAsync().ConfigureAwait(false);
                _provider.UpdateDetails(contract);
            }
        }
        catch (IOErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            // Outside auto-login a connection error does not return. The flow goes on with
            // ErrorMessage set, which later makes the start branch request input instead of
            // opening the provider.
            if (AutoLoginOngoing)
            {
                await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
                throw;
            }
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action, false).ConfigureAwait(false);
            return;
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to download additional provider details: '{e.Message}'");
            action.ErrorMessage = DisplayMessages.InternalError;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }
        
        // Switching user clears the refresh token from the provider, the action and secure
        // storage. The flag moves into _switchUser for RenewTokenAsync and Retry and is reset on
        // the action so it is applied once.
        if (action.SwitchUser)
        {
            _provider.RefreshToken = null;
            action.Username = null;
            _secureStorage.RemoveOidcRefreshToken(_provider.Name);

            _switchUser = action.SwitchUser;
            action.SwitchUser = false;
        }

        // A resubmission while a handler is open and the login is in progress, with no pending
        // callback and no block, reuses the open handler through Retry instead of starting a new
        // one.
        if (!_blockRetry && _providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
        {
            await RequestNewInputAsync(action).ConfigureAwait(false);
            try
            {
                ((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"OIDC retry failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }

            return;
        }

        Log.Debug($"providerHandler is null: {_providerHandler == null}");
        // ValidateLoginAsync is evaluated first, so a controller login is attempted whenever
        // tokens exist. A new handler is started only if that fails with no pending callback and
        // no active handler.
        if (!await ValidateLoginAsync(action) && !_tryProviderLogin && _providerHandler == null)
        {
            // A reported error outside auto-login goes back to the user instead of opening the
            // provider.
            if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing)
            {
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
            else
            {
                action.LoginInProgress = true;
                _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider, isRemedy: false);
                try
                {
                    // _blockRetry stays set for the whole renewal, so the retry branch ignores
                    // resubmissions while RenewTokenAsync runs.
                    _blockRetry = true;
                    // HandleHandlerInputAsync is passed as the callback the handler invokes.
                    var tokenRenewed = await _providerHandler.RenewTokenAsync(async () =>
                    {
                        await HandleHandlerInputAsync(action).ConfigureAwait(false);
                    }, action.LiveAppInstance, _switchUser, AutoLoginOngoing).ConfigureAwait(false);
                    
                    // When tokens were renewed the handler is cleaned up and the login validated.
                    // Success returns at once; otherwise the login is marked as no longer in
                    // progress and input is requested below.
                    if (tokenRenewed)
                    {
                        _blockRetry = false;
                        CleanProviderHandler();
                        if (await ValidateLoginAsync(action))
                            return;
                        action.LoginInProgress = false;
                    }
                    // The block is lifted about one second later without awaiting, on the default
                    // scheduler.
                    _ = Task.Delay(1000).ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);
                    // Without a refresh token no username is shown.
                    if (string.IsNullOrEmpty(_provider.RefreshToken))
                        action.Username = null;
                }
                catch (IOErrorMessageException e)
                {
                    Log.Warn($"OIDC login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    if (AutoLoginOngoing)
                    {
                        await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
                        throw;
                    }
                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"OIDC login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }

                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
        }
        else if (_tryProviderLogin)
        {
            action.LoginInProgress = false;
            action.Username = null;
            _tryProviderLogin = false;
            if (!action.ErrorMessage.HasError())
                action.ErrorMessage = DisplayMessages.PleaseContactYourAdministrator;
            CleanProviderHandler();
            _provider.DiscardToken(false);
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks a provider callback as pending and drops the handler. The next HandleInputAsync pass
    /// then skips the retry branch and, if validation fails, takes the pending-callback branch.
    /// </summary>
    private async Task HandleHandlerInputAsync(ExternalLoginAction action)
    {
        _tryProviderLogin = true;
        action.LoginInProgress = false;
        CleanProviderHandler();
        await RequestNewInputAsync(action, true).ConfigureAwait(false);
        RequireProcessing();
    }

    private void CleanProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }
    
    private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
    {
        // Without tokens no controller call is made, and false tells HandleInputAsync to consider
        // starting the provider flow.
        if (!_provider.HasTokens)
        {
            Log.Debug("OIDC tokens missing, don't try logging in yet.");
            return false;
        }
        try
        {
            await LoginAsync().ConfigureAwait(false);
            await FinishAsync().ConfigureAwait(false);
            return true;
        }
        catch (OnBoardingOtpException e)
        {
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            try
            {
                // If the controller reports a username and the provider has none, that username is
                // adopted and validation runs again. The second pass skips this branch once
                // _provider.Username holds a value.
                if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_provider.Username))
                {
                    Log.Info("Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                    _provider.Username = e.Username;
                    return await ValidateLoginAsync(action);
                }
                // Any ErrorMessageException from preparing the OTP seed or finishing lands on the
                // action and the method returns false.
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                await FinishAsync(loginState: LoginState.OnBoardingOtp).ConfigureAwait(false);
                return true;
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
            }
        }
        catch (IOErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            // As in HandleInputAsync, only auto-login rethrows a connection error; otherwise false
            // is returned with the message set.
            if (AutoLoginOngoing)
            {
                await HandleExceptionsThatCanBeRetriedAsync(action).ConfigureAwait(false);
                throw;
            }
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
        }

        return false;
    }
}
