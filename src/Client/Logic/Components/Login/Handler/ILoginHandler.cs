/*
 * Defines the login states and the asynchronous entry points a login handler exposes. Each entry
 * point reports a LoginHandlerResult, and the handler is disposed asynchronously.
 */
using System;
using System.Threading.Tasks;

using JetBrains.Annotations;

using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler;

[PublicAPI]
public enum LoginState
{
    Setup,
    NeedsProcessing,
    Login,
    OnBoardingOtp,
    LoggingIn
}

public interface ILoginHandler : IAsyncDisposable
{
    Task<(bool autoLogin, LoginHandlerResult loginResult)> AutoLoginAsync(bool allowAutoLogin);

    Task<LoginHandlerResult> StartAsync();

    /// <summary>
    /// The logout message defaults to null, so callers may pass only one message.
    /// </summary>
    Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);

    Task<LoginHandlerResult> ProcessAsync();
}
