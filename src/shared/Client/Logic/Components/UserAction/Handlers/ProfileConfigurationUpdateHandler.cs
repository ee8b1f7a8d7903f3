/*
 * Applies profile configuration updates in the background while a single user action tracks their
 * progress. ConsumeAsync keeps only the newest pending update and requests the action once.
 * ProcessAsync starts one apply task and is re-queued until that task ends; it then removes the
 * request, applies a newer update, or asks for new input with an error.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class ProfileConfigurationUpdateHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
{
    /// <summary>
    /// Newest update not yet confirmed as applied; a non-null value also means the action has
    /// already been requested.
    /// </summary>
    private ProfileConfigurationUpdateConsumable? _profileConfigurationUpdate;
    /// <summary>
    /// Update that the current task picked up; it is compared with the pending one to detect a
    /// newer arrival.
    /// </summary>
    private ProfileConfigurationUpdateConsumable? _appliedConfigurationUpdate;
    private Task? _applyConfigurationTask;

    public override async Task ConsumeAsync(IConsumable consumable, ConsumableProperties props)
    {
        if (consumable is not ProfileConfigurationUpdateConsumable profileUpdateConsumable)
        {
            return;
        }

        if (_profileConfigurationUpdate is null)
        {
            Log.Info("Creating update profile configuration action");
            _profileConfigurationUpdate = profileUpdateConsumable;
            await RequestActionAsync(new ProfileConfigurationUpdateAction(), props).ConfigureAwait(false);
        }
        else
        {
            Log.Debug($"Updating existing update profile configuration action");
            // overwrite the current action, the new update should supersede the previous
            _profileConfigurationUpdate = profileUpdateConsumable;
        }
    }
    
    public override async Task ProcessAsync(IUserAction action)
    {
        if (action is not ProfileConfigurationUpdateAction profileConfigurationUpdateAction ||
            _profileConfigurationUpdate is null)
        {
            return;
        }

        // The ??= keeps at most one apply task. The task reads the pending update only when its
        // body starts, so an update that arrives before then is applied directly.
        _applyConfigurationTask ??= Task.Run(async () =>
        {
            Log.Info($"Trigger profile configuration update");
            _appliedConfigurationUpdate = _profileConfigurationUpdate;
            await _appliedConfigurationUpdate.ApplyProfileConfigurationAsync();
            profileConfigurationUpdateAction.ErrorMessage = null;
        });

        // Example: update A is being applied and update B arrives meanwhile. The task finishes
        // with A applied and B pending, so the task is cleared and the action re-queued to start
        // B.
        if (_applyConfigurationTask.IsCompletedSuccessfully && _profileConfigurationUpdate != _appliedConfigurationUpdate)
        {
            // a newer update came in while the previous one was applied: apply that one too
            _applyConfigurationTask = null;
            Logic.EnqueueAction(profileConfigurationUpdateAction);
        }
        else if (_applyConfigurationTask.IsCompletedSuccessfully)
        {
            Log.Info($"Profile configuration update successfully applied");
            _profileConfigurationUpdate = null;
            _applyConfigurationTask = null;
            await Logic.RemoveRequestAsync(profileConfigurationUpdateAction).ConfigureAwait(false);
        }
        else if (_applyConfigurationTask is { IsFaulted: true } or { IsCanceled: true })
        {
            // Task.Exception wraps the failure in an AggregateException, so its inner exception is
            // used. A cancelled task has no exception, which leads to the contact-admin message
            // and an "Unknown reason" log.
            var exception = _applyConfigurationTask.Exception?.InnerException ??
                            _applyConfigurationTask.Exception;
            var message = exception is ErrorMessageException
                ? DisplayMessages.InvalidConfigurationUpdate + ": " + exception.Message
                : DisplayMessages.InvalidConfigurationUpdateContactAdmin;
            Log.Error("Failed to apply profile configuration: " + (exception?.Message ?? "Unknown reason"));
            profileConfigurationUpdateAction.ErrorMessage = new ErrorMessage(message);
            // The pending update stays set, so the next processing of this action starts a fresh
            // attempt.
            _applyConfigurationTask = null;
            await Logic.RequestNewInputAsync(profileConfigurationUpdateAction, false).ConfigureAwait(false);
        }
        else
        {
            // hang on profile configuration until task is done processing
            Logic.EnqueueAction(profileConfigurationUpdateAction);
        }
    }
}
