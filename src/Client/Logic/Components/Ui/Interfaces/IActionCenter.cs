/*
 * Composes the action center from session, consumer and app-launcher contracts. The session side
 * handles app triggers, action activation, link sending and message-of-the-day confirmation. The
 * consumer side exposes pending actions, user-action lookup, and link and state events.
 * IActionCenter adds cleanup and the requests that add or remove an action.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

public interface IActionCenter : IActionCenterSession, IActionCenterConsumer, IAppLauncher
{
    /// <summary>
    /// Redeclared with new to add a setter over the getter-only AppShortcutStore of
    /// IActionCenterConsumer; one public property can implement both.
    /// </summary>
    new AppShortcutStore AppShortcutStore { get; set; }

    /// <summary>
    /// This event and the following new events hide same-named inherited members. An implementer
    /// must supply both, which one public event can do when the types match.
    /// </summary>
    new event AppTriggeredDelegate OnAppTriggered;

    new event AppCancelledDelegate OnAppCancelled;

    new event Func<string, string, bool, Task> OnAppShortcutLaunchedAsync;

    new event Func<Task> OnAutoLoginCancelledAsync;

    new event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;

    Task CleanUpAsync();

    Task RequestNewInputAsync(IAction action);

    Task RemoveRequestAsync(IAction action, bool silent = false);
}

public interface IActionCenterSession : IActionCenterConsumer
{
    void AppTriggered(string id);

    Task AppCancelledAsync(string id);

    Task ActivateActionAsync(string id);

    Task DeactivateActionAsync(string id);

    void SendCurrentState();

    void SendSamlLink(string url, Guid? liveAppInstance);

    void SendWeblink(string url);

    Task CancelAutoLoginAsync();

    Task ConfirmMessageOfTheDayAsync(string contractId, bool hideMessage);
}

public interface IActionCenterConsumer
{
    event Func<Task> OnPendingConsumerActionsUpdatedAsync;

    event SamlLinkDelegate OnSendSamlLink;

    event WeblinkActivatedDelegate OnSendWeblink;

    event SendCurrentStateDelegate OnSendCurrentState;

    AppShortcutStore AppShortcutStore { get; }

    List<IAction> GetPendingConsumerActions();

    IUserAction GetUserActionFromId(string id);
}

public delegate void PendingConsumerActionsUpdatedDelegate();

public delegate void SamlLinkDelegate(string url, Guid? instance);

public delegate void WeblinkActivatedDelegate(string url);
