/*
 * Keeps the list of pending actions that the consumer UI shows, and passes UI requests (activate,
 * deactivate, cancel, launch, confirm) on to those actions or to events for other components.
 * Actions enter through RequestNewInputAsync and leave through RemoveRequestAsync, which also
 * drops every action sharing one of their group ids. Both raise
 * OnPendingConsumerActionsUpdatedAsync at the end, unless the removal is silent. Lookups by id
 * match only IUserAction entries and return the first hit, and SendCurrentState lets listeners
 * republish after a change.
 */
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui;

public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
{
    private readonly List<IAction> _actions = [];
    private readonly IShortcutHandler _shortcutHandler;
    private AppShortcutStore _appShortcutStore = new();

    public AppShortcutStore AppShortcutStore
    {
        get => _appShortcutStore;
        // Assigning a new store pushes the current state at once.
        set
        {
            _appShortcutStore = value;

            SendCurrentState();
        }
    }

    public event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;

    public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;

    public event AppTriggeredDelegate? OnAppTriggered;

    public event AppCancelledDelegate? OnAppCancelled;

    public event WeblinkActivatedDelegate? OnSendWeblink;

    public event SamlLinkDelegate? OnSendSamlLink;

    public event SendCurrentStateDelegate? OnSendCurrentState;

    public event Func<Task>? OnAutoLoginCancelledAsync;

    public event MessageOfTheDayConfirmedDelegate? OnMessageOfTheDayConfirmed;

    public ActionCenter(IShortcutHandler shortcutHandler)
    {
        _shortcutHandler = shortcutHandler;
        _shortcutHandler.WeblinkActivated += SendWeblink;
    }

    /// <summary>
    /// Iterates a copy of the list. OTP actions have their background task stopped before the list
    /// and the shortcut store are cleared, and consumers are then notified of the empty list.
    /// </summary>
    public async Task CleanUpAsync()
    {
        foreach (IAction action in _actions.ToList())
        {
            if (action is OtpAction otpAction)
            {
                await otpAction.StopTaskAsync().ConfigureAwait(false);
            }
        }

        _actions.Clear();
        _appShortcutStore.Clear();

        await NotifyOnPendingConsumerActionsUpdatedAsync().ConfigureAwait(false);
    }

    public async Task LaunchAsync(string uri, string source)
    {
        Log.Info($"Launching App with URL '{uri}'");
        // The handler's bool result is passed unchanged to OnAppShortcutLaunchedAsync, along with
        // the URL and the source.
        bool result = _shortcutHandler.HandleUrl(uri);

        await AsyncEvent.InvokeAsync(OnAppShortcutLaunchedAsync, uri, source, result).ConfigureAwait(false);
    }

    public void AppTriggered(string id)
    {
        OnAppTriggered?.Invoke(id);
    }

    /// <summary>
    /// OnAppCancelled fires even when no user action has that id. A matching action is deactivated,
    /// removed only if it is Dismissable, and the current state is sent again.
    /// </summary>
    public async Task AppCancelledAsync(string id)
    {
        OnAppCancelled?.Invoke(id);

        IUserAction? action = GetUserActionFromId(id);
        if (action != null)
        {
            await action.DeactivateAsync().ConfigureAwait(false);

            if (action.Dismissable)
            {
                await RemoveRequestAsync(action).ConfigureAwait(false);
            }

            SendCurrentState();
        }
    }

    public void SendWeblink(string url)
    {
        OnSendWeblink?.Invoke(url);
    }

    public void SendSamlLink(string url, Guid? liveAppInstance)
    {
        OnSendSamlLink?.Invoke(url, liveAppInstance);
    }

    public async Task ActivateActionAsync(string id)
    {
        IUserAction? userAction = GetUserActionFromId(id);
        if (userAction == null)
        {
            Log.Debug($"Nothing to activate '{id}'.");
            return;
        }

        await userAction.ActivateAsync().ConfigureAwait(false);
    }

    public async Task DeactivateActionAsync(string id)
    {
        IUserAction? userAction = GetUserActionFromId(id);
        if (userAction == null)
        {
            Log.Debug($"Nothing to deactivate '{id}'.");
            return;
        }

        await userAction.DeactivateAsync().ConfigureAwait(false);

        // Actions marked NotSupported are dropped on deactivation; all others stay pending.
        if (userAction.NotSupported)
        {
            await RemoveRequestAsync(userAction).ConfigureAwait(false);
        }

        SendCurrentState();
    }

    public IUserAction? GetUserActionFromId(string id)
    {
        return _actions.Where(action => action is IUserAction).Cast<IUserAction>().FirstOrDefault(ua => ua.Id == id);
    }

    /// <summary>
    /// Returns a copy, so callers can iterate it while actions are added or removed.
    /// </summary>
    public List<IAction> GetPendingConsumerActions()
    {
        Log.Trace("Retrieve pending consumer actions");
        return _actions.ToList();
    }

    /// <summary>
    /// An action that is already present is not added twice. It is still set to WaitingForUserInput
    /// and consumers are notified, so this call also re-requests input for an existing entry.
    /// </summary>
    public async Task RequestNewInputAsync(IAction action)
    {
        if (!ActionAlreadyExist(action))
        {
            AddAction(action);
        }

        Log.Debug($"Request new input for '{action.PrintClassName()}'");

        await action.WaitForUserInputAsync().ConfigureAwait(false);

        await NotifyActionUpdatedAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Removal cascades by group: an action with GroupIds ["login"] also removes every other
    /// pending action that lists "login". After removal the action is finished (state Done). The
    /// silent flag skips only the consumer notification.
    /// </summary>
    public async Task RemoveRequestAsync(IAction action, bool silent = false)
    {
        if (Log.IsDebugEnabled)
        {
            string silently = silent ? "silently" : "";
            Log.Debug($"RemoveRequest '{action.PrintClassName()}' {silently}");
        }

        if (!ActionAlreadyExist(action))
        {
            Log.Debug("Action could not be found");
            return;
        }

        // Find and remove other actions with the same GroupId as this action
        try
        {
            List<IAction> actionsToRemove = new();

            foreach (string groupId in action.GroupIds)
            {
                // Find all actions with the same GroupId
                actionsToRemove.AddRange(_actions.Where(a => a.GroupIds.Contains(groupId)).Distinct());
            }

            // Remove all actions from _actions list
            foreach (IAction actionToRemove in actionsToRemove)
            {
                _actions.Remove(actionToRemove);
            }

            // This covers actions with no group ids, which the loop above never reaches.
            _actions.Remove(action);
        }
        catch (ArgumentOutOfRangeException)
        {
            Log.Warn("Action already removed.");
            return;
        }

        await action.FinishAsync().ConfigureAwait(false);

        if (silent)
        {
            return;
        }

        await NotifyActionUpdatedAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// A user action with group ids whose Id matches an existing user action is merged rather than
    /// added. For example, with existing ["a"] and incoming ["a","b"], the existing entry's
    /// GroupIds becomes ["a","b"] and the incoming object is not stored.
    /// </summary>
    private void AddAction(IAction action)
    {
        if (action is IUserAction ua && ua.GroupIds.Count > 0)
        {
            IUserAction? existingAction =
                GetUserActionFromId(ua.Id);

            if (existingAction != null)
            {
                ua.GroupIds.ForEach(e =>
                {
                    if (!existingAction.GroupIds.Contains(e))
                    {
                        existingAction.GroupIds.Add(e);
                    }
                });

                return;
            }
        }

        _actions.Add(action);
    }

    /// <summary>
    /// Without group ids this is plain list membership. With group ids, the matching entry's
    /// GroupIds must also pass Equals against the incoming one, rather than being compared element
    /// by element.
    /// </summary>
    private bool ActionAlreadyExist(IAction action)
    {
        if (action.GroupIds.Count == 0)
        {
            return _actions.Contains(action);
        }

        IAction? existingAction = _actions.Find(a => a.Equals(action));
        if (existingAction == null)
        {
            return false;
        }

        return action.GroupIds.Equals(existingAction.GroupIds);
    }

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    /// <summary>
    /// Iterates a copy. Only AuthenticationLoginAction entries have their auto-login and processing
    /// flags cleared, then the cancel event fires and the state is pushed.
    /// </summary>
    public async Task CancelAutoLoginAsync()
    {
        foreach (IAction action in _actions.ToList())
        {
            if (action is AuthenticationLoginAction authenticationLoginAction)
            {
                authenticationLoginAction.AutoLoginOngoing = false;
                authenticationLoginAction.Processing = false;
            }
        }

        await AsyncEvent.InvokeAsync(OnAutoLoginCancelledAsync).ConfigureAwait(false);
        SendCurrentState();
    }

    /// <summary>
    /// The action is removed, and consumers are notified, before OnMessageOfTheDayConfirmed fires,
    /// and that event fires only when hideMessage is set. Unknown ids and other action types do
    /// nothing.
    /// </summary>
    public async Task ConfirmMessageOfTheDayAsync(string id, bool hideMessage)
    {
        if (GetUserActionFromId(id) is MessageOfTheDayAction action)
        {
            await RemoveRequestAsync(action).ConfigureAwait(false);
            if (hideMessage)
            {
                OnMessageOfTheDayConfirmed?.Invoke(action.Collective, action.Message);
            }
        }
    }

    /// <summary>
    /// A null action triggers no notification.
    /// </summary>
    private async Task NotifyActionUpdatedAsync(IAction? action)
    {
        if (action != null)
        {
            await NotifyOnPendingConsumerActionsUpdatedAsync().ConfigureAwait(false);
        }
    }

    private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
        await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
    }
}
