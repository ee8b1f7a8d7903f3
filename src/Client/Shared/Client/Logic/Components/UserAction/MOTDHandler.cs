/*
 * Shows a message of the day once. A consumable is dropped when its text equals the last text
 * handled here or is already confirmed in settings for its collective. Otherwise any pending
 * action with the same id is removed before a new one is requested, so the new message replaces
 * the old one.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class MOTDHandler : UserActionLifeCycleHandler {

    private readonly ISettingsManager _settingsManager;
    private string? _lastMessage;

    public MOTDHandler(UserActionLifeCycleLogic logic, ISettingsManager settingsManager)
        : base(logic) => _settingsManager = settingsManager;

    public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props) {
        if (action is not MotdConsumable motd)
            return;

        // The in-memory check catches repeats that are not yet confirmed; e.g. message "A"
        // consumed twice in a row is requested only once, because the second call finds
        // _lastMessage equal to "A".
        if (motd.Message == _lastMessage || _settingsManager.IsConfirmedMessageOfTheDay(motd.Collective, motd.Message)) {
            Log.Info("Motd already shown. Ignoring.");
            return;
        }

        var motdAction = new MessageOfTheDayAction(motd.Collective, motd.Message) {
            ShowFullscreen = motd.ShowFullscreen
        };

        if (Logic.GetActionWithLock(motdAction.Id, out var oldAction)) {
            await Logic.RemoveRequestAsync(oldAction).ConfigureAwait(false);
        }

        // This is recorded even when the text is empty, so an empty message that passes the check
        // only removes the old action, and later empty messages are ignored.
        _lastMessage = motd.Message;
        if (!string.IsNullOrEmpty(motd.Message)) {
            await RequestActionAsync(motdAction, props).ConfigureAwait(false);
        }
    }

    public override async Task ProcessAsync(IUserAction action) {
        if (action is MessageOfTheDayAction motd) {
            await Logic.RemoveRequestAsync(motd).ConfigureAwait(false);
        }
    }

}
