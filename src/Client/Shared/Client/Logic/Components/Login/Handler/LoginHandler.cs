/*
 * Base for login handlers that exchange one reusable action object with an action center and
 * report the outcome through a task completion source. StartAsync subscribes to the action's input
 * and cancel events and awaits the task. User input completes the task with NeedsProcessing, after
 * which ProcessAsync replaces the source and runs the subclass's HandleInputAsync, which either
 * finishes with a final state or asks for processing again. FinishAsync unsubscribes, cleans up
 * and removes the request before completing the task, and AutoLoginAsync runs one HandleInputAsync
 * pass without events while non-authenticating input requests are suppressed.
 */
using Shared.Debug;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Extensions;
using Shared.Http;

namespace Shared.Client.Logic.Components.Login.Handler;

public abstract class LoginHandler<T> : ILoginHandler, IAsyncDisposable where T : class, ILoginAction, new()
{
    protected readonly IActionCenter ActionCenter;
    /// <summary>
    /// Created once with new T() and reused for every start, process and auto-login pass.
    /// </summary>
    private readonly T _consumerLoginAction;
    /// <summary>
    /// Completed by FinishAsync with a final state or by RequireProcessing with NeedsProcessing;
    /// TrySetResult ignores later completions until ProcessAsync installs a new source.
    /// </summary>
    private TaskCompletionSource<LoginHandlerResult> _taskSource;
    /// <summary>
    /// While true, RequestNewInputAsync drops every request not marked as authenticating.
    /// </summary>
    protected bool AutoLoginOngoing;

    protected LoginHandler(IActionCenter actionCenter)
    {
        ActionCenter = actionCenter;
        _consumerLoginAction = new T();
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
    }

    protected abstract bool CanAutoLogin(bool allowAutoLogin);

    protected abstract Task HandleInputAsync(T action);

    protected abstract Task HandleCancelAsync(T action);

    protected abstract Task DefaultActionDataAsync(T action);

    protected abstract void RemoveErrorMessages(T action);

    public async Task<(bool, LoginHandlerResult?)> AutoLoginAsync(bool allowAutoLogin)
    {
        LoginHandlerResult? loginResult = null;
        if (!CanAutoLogin(allowAutoLogin))
        {
            Log.Debug("Autologin not possible");
            return (false, loginResult);
        }

        AutoLoginOngoing = true;
        await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);
        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);
        await RequestNewInputAsync(_consumerLoginAction,true).ConfigureAwait(false);
        await HandleInputAsync(_consumerLoginAction);
        AutoLoginOngoing = false;
        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);

        // An incomplete task means the pass neither finished nor requested processing, so the
        // result falls back to the Login state with the action's error.
        if (!_taskSource.Task.IsCompleted)
        {
            Log.Debug("Task could not complete on autologin");
            loginResult = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);
            return (false, loginResult); // Should not happen
        }

        try
        {
            loginResult = await _taskSource.Task;
            Log.Debug($"Task completed on autologin with next state '{loginResult}'");
            // Succeeds only for a final state: for example, FinishAsync(LoggingIn) after a good
            // controller login gives (true, LoggingIn), while a SAML callback's NeedsProcessing
            // gives false.
            return (loginResult.LoginState != LoginState.NeedsProcessing, loginResult);
        }
        catch (TaskCanceledException)
        {
            return (false, loginResult);
        }
    }

    public async Task<LoginHandlerResult> StartAsync()
    {
        await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);
        _consumerLoginAction.OnUserInputAsync += HandleLoginActionInputAsync;
        _consumerLoginAction.OnCancelAsync += HandleLoginActionCancelAsync;
        await RequestNewInputAsync(_consumerLoginAction).ConfigureAwait(false);
        // Cleared after the request, so the logout error goes with the first request only.
        _consumerLoginAction.LogoutErrorMessage = null;
        return await _taskSource.Task.ConfigureAwait(false);
    }

    public Task<LoginHandlerResult> StartAsync(ErrorMessage? errorMessage,
        ErrorMessage? logoutErrorMessage = null)
    {
        Log.Info($"User input required for '{GetType().Name}'.");
        _consumerLoginAction.ErrorMessage = errorMessage;
        _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;

        return StartAsync();
    }

    public async Task<LoginHandlerResult> ProcessAsync()
    {
        RemoveErrorMessagesInternal(_consumerLoginAction);
        // A fresh source is needed because the previous one was already completed; the new result
        // may come from HandleInputAsync itself or later from user events.
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        await HandleInputAsync(_consumerLoginAction);

        return await _taskSource.Task;
    }

    private async Task HandleLoginActionInputAsync()
    {
        // GoToLogin ends this handler with the Login state instead of processing the input.
        if (_consumerLoginAction.GoToLogin)
        {
            await FinishAsync(LoginState.Login).ConfigureAwait(false);
        }
        else
        {
            Log.Debug("Process new action data");
            // Requests again in authenticating mode, then hands control back to whoever awaits the
            // task so that ProcessAsync can run.
            await RequestNewInputAsync(_consumerLoginAction,true).ConfigureAwait(false);
            RequireProcessing();
        }
    }

    protected void RequireProcessing()
    {
        _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
    }

    private async Task HandleLoginActionCancelAsync()
    {
        Log.Debug("Process cancel for action");
        // The authenticating request comes before the subclass's cancel handling, which may
        // request input again.
        await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
        await HandleCancelAsync(_consumerLoginAction).ConfigureAwait(false);
    }

    public virtual async ValueTask DisposeAsync()
    {
        // Ends with Setup; if the task already completed, TrySetResult leaves that result
        // unchanged.
        await FinishAsync(LoginState.Setup).ConfigureAwait(false);
    }

    protected Task FinishAsync(LoginState loginState = LoginState.LoggingIn)
    {
        return FinishAsync(new LoginHandlerResult(loginState));
    }

    protected async Task FinishAsync(LoginHandlerResult result)
    {
        Log.Debug($"Finish handler with new state '{result.LoginState}'");
        // Unsubscribing first keeps later events from reaching a finished handler, and the task is
        // completed last, after the request is removed.
        _consumerLoginAction.OnUserInputAsync -= HandleLoginActionInputAsync;
        _consumerLoginAction.OnCancelAsync -= HandleLoginActionCancelAsync;
        await CleanUpAsync(_consumerLoginAction).ConfigureAwait(false);
        await ActionCenter.RemoveRequestAsync(_consumerLoginAction, true).ConfigureAwait(false);
        _taskSource.TrySetResult(result);
    }

    protected virtual Task CleanUpAsync(T action)
    {
        return Task.CompletedTask;
    }

    protected async Task RequestNewInputAsync(T action, bool authenticating = false)
    {
        // Example: during AutoLoginAsync, RequestNewInputAsync(action) returns here, while
        // RequestNewInputAsync(action, true) still reaches the action center.
        if (AutoLoginOngoing && !authenticating)
        {
            Log.Debug("No action data requested because autostart is ongoing");
            return;
        }

        Log.Debug($"Request new data for action '{action.PrintClassName()}'");
        action.Authenticating=authenticating;
        await ActionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private void RemoveErrorMessagesInternal(T action)
    {
        // The shared error is cleared first, then subclasses clear their own extra messages.
        action.ErrorMessage = null;
        RemoveErrorMessages(action);
    }
}
