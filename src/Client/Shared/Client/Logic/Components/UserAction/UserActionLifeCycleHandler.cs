using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction;

public abstract class UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
{
    protected readonly UserActionLifeCycleLogic Logic = logic;

    public virtual Task ConsumeAsync(IConsumable action, ConsumableProperties? props) => Task.CompletedTask;

    public virtual Task ProcessAsync(IUserAction action) => Task.CompletedTask;

    private async Task UpdateConsumablePropsAsync(IUserAction action, ConsumableProperties? props, List<string?>? groupIds)
    {
        var isModified = false;

        if (props != null)
        {
            action.ShowFullscreen = props.ShowFullscreen;
            action.Source = string.IsNullOrEmpty(props.DisplayName) ? action.Source : props.DisplayName;
            action.Dismissable = props.Dismissible;
            isModified = true;
        }

        if (groupIds is not null)
        {
            foreach (var groupId in groupIds)
            {
                if (!action.GroupIds.Contains(groupId))
                {
                    action.GroupIds.Add(groupId);
                }
            }

            isModified = true;
        }

        if (!isModified)
            return;

        await Logic.RequestNewInputAsync(action, action.Processing).ConfigureAwait(false);

        if (props is null || !props.ShowFullscreen)
            return;

        action.ShowFullscreen = false;

        await Logic.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    protected async Task RequestActionAsync(IUserAction action, ConsumableProperties? props)
    {
        if (Logic.GetActionWithLock(action.Id, out var existingAction))
        {
            await UpdateConsumablePropsAsync(existingAction!, props, action.GroupIds).ConfigureAwait(false);
            return;
        }

        await UpdateConsumablePropsAsync(action, props, null).ConfigureAwait(false);

        action.OnStateUpdated += () =>
        {
            switch (action.State)
            {
                case ActionState.UserInputReceived:
                {
                    action.Processing = true;
                    Logic.EnqueueAction(action);
                    break;
                }
                case ActionState.Done:
                {
                    Logic.FinishUserActionListener();
                    break;
                }
            }
        };

        action.OnCancelAsync += async () =>
        {
            await RemoveCancelledActionAsync(action).ConfigureAwait(false);
        };
        await InitiateActionAsync(action).ConfigureAwait(false);
    }

    protected virtual Task InitiateActionAsync(IUserAction action)
    {
        return Logic.RequestNewInputAsync(action);
    }

    protected async Task RemoveCancelledActionAsync(IUserAction action)
    {
        Log.Info($"{Regex.Replace(action.GetType().Name, @"([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 ")} with message '{action.Message}' has been cancelled by the user.");
        await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
        Logic.FinishUserActionListener();
    }

    protected async Task ShowSuccessfulFeedbackAsync(IUserAction action)
    {
        action.ShowSuccessfulCheck = true;
        await Logic.RequestNewInputAsync(action).ConfigureAwait(false);
        _ = Task.Delay(2000).ContinueWith(async _ =>
        {
            await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
            Logic.FinishUserActionListener();
        }, TaskScheduler.Default).Unwrap();
    }
}
