/*
 * Serves as the base for login handlers that authenticate against a controller through
 * IControllerLoginApi. Both LoginAsync and FetchProviderDetailsAsync first initialize the
 * controller from LoginData's controller URL and identity provider name when it is not yet
 * initialized. A one-slot semaphore lets only one caller at a time run that check and
 * initialization. DisposeAsync takes the same semaphore, so disposal waits for any initialization
 * in progress. LoginAsync turns IOExceptions into a connection error message and records
 * on-boarding OTP messages before rethrowing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler;

public abstract class ConnectLoginHandler<T>(
    IActionCenter actionCenter,
    AppSettings appSettings,
    IControllerLoginApi loginApi,
    LoginData loginData,
    AuthenticationDisplayMessages displayMessages)
    : LoginHandler<T>(actionCenter)
    where T : class, ILoginAction, new()
{
    protected readonly AppSettings AppSettings = appSettings;

    protected readonly IControllerLoginApi LoginApi = loginApi;

    protected readonly LoginData LoginData = loginData;

    private readonly AuthenticationDisplayMessages _displayMessages = displayMessages;

    /// <summary>
    /// Lets subclasses that need no custom texts use the default AuthenticationDisplayMessages.
    /// </summary>
    protected ConnectLoginHandler(
        IActionCenter actionCenter,
        AppSettings appSettings,
        IControllerLoginApi loginApi,
        LoginData loginData)
        : this(actionCenter, appSettings, loginApi, loginData, new AuthenticationDisplayMessages())
    {
    }

    protected async Task LoginAsync()
    {
        try
        {
            await InitializeAsync(LoginData).ConfigureAwait(false);
            // The display messages passed here are the ones chosen by the subclass, for example
            // the OIDC handler's own set.
            await LoginApi.LoginAsync(LoginData, _displayMessages).ConfigureAwait(false);
        }
        catch (OnBoardingOtpException e)
        {
            // The OTP message is written to LoginData before rethrowing, so it is already recorded
            // when a subclass catches the exception.
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            throw;
        }
        catch (IOException)
        {
            // Only the connection message travels on; callers catch IOErrorMessageException rather
            // than IOException.
            throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
        }
    }

    protected async Task<ProviderNameObject?> FetchProviderDetailsAsync()
    {
        await InitializeAsync(LoginData).ConfigureAwait(false);
        var providerName = LoginData.IdentityProvider.Name;
        // The provider name comes from LoginData after initialization. The result may be null per
        // the return type.
        return await LoginApi.GetProviderDetailsAsync(providerName).ConfigureAwait(false);
    }
    
    /// <summary>
    /// A SemaphoreSlim with one slot works as an async mutex, since a lock statement cannot span
    /// awaits.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    
    private async Task InitializeAsync(LoginData loginData)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!LoginApi.IsControllerInitialized())
                LoginApi.InitializeController(loginData.ControllerUrl, null, loginData.IdentityProvider.Name, null, out _, out _, out _);
        }
        finally
        {
            _lock.Release();
        }
    }

    protected IOtpSeed InitializeOnBoardingOtpSeed() => LoginApi.InitializeOnBoardingOtpSeed();

    public override async ValueTask DisposeAsync()
    {
        // Holding the lock while disposing the base keeps disposal from running in the middle of
        // InitializeAsync.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await base.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }
}
