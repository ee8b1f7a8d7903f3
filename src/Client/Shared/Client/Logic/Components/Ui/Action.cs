/*
 * Tracks the state of one user-facing step and lets its owner hook async handlers for activation,
 * deactivation, input and cancellation. State changes only go through SetStateAsync, which
 * FinishAsync, SubmitAsync, CancelAsync and WaitForUserInputAsync wrap. A new action starts out
 * waiting for input.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public abstract class Action : IAction
{
    private ActionState _state;

    public ActionState State => _state;

    public event OnStateChangeDelegate? OnStateChange;

    public event System.Action? OnStateUpdated;

    public event Func<Task>? OnActivateAsync;

    public event Func<Task>? OnDeactivateAsync;

    public event Func<Task>? OnUserInputAsync;

    public event Func<Task>? OnCancelAsync;

    public ErrorMessage? ErrorMessage { get; set; }
    public ErrorMessage? LogoutErrorMessage { get; set; }

    public List<string> GroupIds { get; set; } = [];

    protected Action()
    {
        _state = ActionState.WaitingForUserInput;
    }

    /// <summary>
    /// OnStateChange is raised on every request, even when the state does not change, while
    /// OnStateUpdated fires only on a real change. OnUserInputAsync runs only when the state enters
    /// UserInputReceived, so a second submit does not run it again.
    /// </summary>
    private async Task SetStateAsync(ActionState state)
    {
        OnStateChange?.Invoke(state);

        if (_state == state)
        {
            return;
        }

        _state = state;

        OnStateUpdated?.Invoke();

        if (_state is ActionState.UserInputReceived)
        {
            await AsyncEvent.InvokeAsync(OnUserInputAsync).ConfigureAwait(false);
        }
    }

    public virtual void RemoveErrorMessage()
    {
        ErrorMessage = null;
    }

    public async Task FinishAsync()
    {
        await SetStateAsync(ActionState.Done).ConfigureAwait(false);
    }

    public Task ActivateAsync()
    {
        return AsyncEvent.InvokeAsync(OnActivateAsync);
    }

    public async Task DeactivateAsync()
    {
        await AsyncEvent.InvokeAsync(OnDeactivateAsync).ConfigureAwait(false);

        RemoveErrorMessage();
    }

    public Task SubmitAsync()
    {
        return SetStateAsync(ActionState.UserInputReceived);
    }

    public async Task CancelAsync()
    {
        // The state is already Cancelled by the time the cancel handlers run.
        await SetStateAsync(ActionState.Cancelled).ConfigureAwait(false);

        await AsyncEvent.InvokeAsync(OnCancelAsync).ConfigureAwait(false);
    }

    public Task WaitForUserInputAsync()
    {
        return SetStateAsync(ActionState.WaitingForUserInput);
    }

    /// <summary>
    /// Only the four async handler events are cleared; OnStateChange and OnStateUpdated subscribers
    /// stay attached.
    /// </summary>
    public void ResetEvents()
    {
        OnActivateAsync = null;
        OnDeactivateAsync = null;
        OnCancelAsync = null;
        OnUserInputAsync = null;
    }
}
