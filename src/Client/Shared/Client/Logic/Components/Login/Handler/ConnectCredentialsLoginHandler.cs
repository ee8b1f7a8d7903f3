/*
 * Runs a username and password login against the controller. It fills the action from the
 * provider's remember-me flag and from credentials stored for the current settings profile, and it
 * decides whether an automatic login may start. On submitted input it builds Credentials, hands
 * them to the provider and calls the shared LoginAsync. A success or an on-boarding OTP reply
 * saves the remember-me choice and then stores or removes the saved credentials. Any other failure
 * puts the exception's message on the action and asks for new input, and a connection error during
 * auto-login is also rethrown.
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
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectCredentialsLoginHandler(
    IActionCenter actionCenter,
    AppSettings appSettings,
    IControllerLoginApi controllerLoginApi,
    ISecureStorage secureStorage,
    ISettingsManager settingsManager,
    LoginData loginData,
    CredentialProvider provider)
    : ConnectLoginHandler<CredentialsLoginAction>(actionCenter, appSettings, controllerLoginApi, loginData)
{
    private readonly ISecureStorage _secureStorage = secureStorage;
    private readonly ISettingsManager _settingsManager = settingsManager;
    private readonly CredentialProvider _provider = provider;

    protected override Task HandleCancelAsync(CredentialsLoginAction action) => Task.CompletedTask;

    protected override Task DefaultActionDataAsync(CredentialsLoginAction action)
    {
        // When no credentials are stored for the profile, Username and Password are left null
        // through the null-conditional reads.
        action.RememberMe = _provider.RememberMe;
        var credentials = _secureStorage.FetchCredentials(_settingsManager.Profile);
        action.Username = credentials?.Username;
        action.Password = credentials?.SecurePassword;
        action.UseStoredCredentials = LoginData.UseStoredCredentials;
        return Task.CompletedTask;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        // && binds tighter than ||. Service mode always allows auto-login, web mode needs stored
        // credentials, and otherwise stored credentials, caller permission and RememberMe must all
        // hold. For example, not service, not web, credentials stored, allowAutoLogin true and
        // RememberMe false gives false.
        var credentialsAvailable = _secureStorage.HasCredentials(_settingsManager.Profile);
        return _settingsManager.IsService
               || _settingsManager.IsWeb && credentialsAvailable
               || credentialsAvailable && allowAutoLogin && _provider.RememberMe;
    }

    protected override void RemoveErrorMessages(CredentialsLoginAction action)
    {
        // Nothing to do here.
    }

    protected override async Task HandleInputAsync(CredentialsLoginAction action)
    {
        var username = action.Username;
        // The cloned password is owned by this method and disposed by the using at the end. The
        // action's own instance is disposed right away, so the action keeps no live secret
        // whichever way the method exits.
        using var password = action.Password?.Clone() ?? SecureBytes.Empty;
        action.Password?.Dispose();
        // An empty password is accepted when stored credentials are used, because the stored
        // password replaces it below. For example, username "a", UseStoredCredentials true and
        // password length 0 continues to the login.
        if (string.IsNullOrEmpty(username) || !action.UseStoredCredentials && password.Length == 0)
        {
            // No point in trying to log in with invalid credentials
            Log.Debug("No credentials provided.");
            action.ErrorMessage = new AuthenticationDisplayMessages().AuthenticationFailed;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // With stored credentials the typed password is ignored. If nothing is stored,
        // finalPassword is null and an empty SecureBytes is used instead.
        var finalPassword = action.UseStoredCredentials
            ? _secureStorage.FetchCredentials(_settingsManager.Profile)?.SecurePassword 
            : password;
        // Cloning gives Credentials its own instance, separate from the local password that is
        // disposed when the method returns.
        var credentials = new Credentials(username, finalPassword?.Clone() ?? new SecureBytes());
        _provider.Credentials = credentials;

        try
        {
            await LoginAsync();
            // Settings are written only after the login succeeds, so a failed attempt leaves the
            // remember-me flag and the stored credentials unchanged.
            StoreSettings(action, credentials);
            await FinishAsync().ConfigureAwait(false);
        }
        catch (OnBoardingOtpException e)
        {
            // An on-boarding OTP reply means the credentials were accepted, so settings are saved
            // before the OTP seed is prepared.
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            StoreSettings(action, credentials);
            try
            {
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                await FinishAsync(loginState: LoginState.OnBoardingOtp).ConfigureAwait(false);
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
                await RequestNewInputAsync(action).ConfigureAwait(false);
            }
        }
        catch (IOErrorMessageException e)
        {
            // During auto-login the action is flagged, input is requested with the extra flag set,
            // and the exception is rethrown so the auto-login caller sees the failure.
            if (AutoLoginOngoing)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.AutoLoginOngoing = true;
                await RequestNewInputAsync(action, true).ConfigureAwait(false);
                throw;
            }
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    private void StoreSettings(CredentialsLoginAction action, Credentials credentials)
    {
        // In service mode neither the remember-me flag nor the stored credentials are touched.
        if (_settingsManager.IsService)
        {
            return;
        }
        if (LoginData.ForceKeepMeSignedIn.HasValue)
        {
            // Enabled and Disabled force the value and Show takes the user's checkbox. Any other
            // value keeps the provider's current setting.
            _provider.RememberMe = LoginData.ForceKeepMeSignedIn.Value switch
            {
                Toggle.Enabled => true,
                Toggle.Disabled => false,
                Toggle.Show => action.RememberMe,
                _ => _provider.RememberMe
            };
        }
        else
        {
            _provider.RememberMe = action.RememberMe;
        }
        // After the provider setup is updated, storage follows RememberMe: credentials are kept
        // only while it is true and removed otherwise.
        AppSettings.Setup.UpdateIdentityProvider(_provider);
        if (_provider.RememberMe)
            _secureStorage.StoreCredentials(credentials, _settingsManager.Profile);
        else
            _secureStorage.RemoveCredentials(_settingsManager.Profile);
    }
}
