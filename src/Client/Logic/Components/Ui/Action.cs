/*
 * Contract for a UI action that moves through ActionState values. It raises events on state
 * change, user input and cancellation, and carries error messages and group ids.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public enum ActionState
{
    WaitingForUserInput,
    UserInputReceived,
    Cancelled,
    Done
}

public interface IAction
{
    event System.Action OnStateUpdated;

    /// <summary>
    /// Handlers return Task, so whoever raises the event can await them.
    /// </summary>
    event Func<Task> OnUserInputAsync;

    event Func<Task> OnCancelAsync;

    ActionState State { get; }

    ErrorMessage ErrorMessage { get; set; }

    ErrorMessage LogoutErrorMessage { get; set; }

    List<string> GroupIds { get; set; }

    Task ActivateAsync();

    Task DeactivateAsync();

    Task SubmitAsync();

    Task CancelAsync();

    Task FinishAsync();

    Task WaitForUserInputAsync();

    void RemoveErrorMessage();
}
