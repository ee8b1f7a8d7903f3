/*
 * Walks one client app through its outstanding remedies, one batch at a time, before its shortcut
 * may launch. Every query goes back to the store through the fetcher, so it sees the latest app
 * data and throws MissingIdException once the app has left the store. GetAvailableUserActions
 * keeps the active remedies not yet recorded in _usedRemedies. PrepareNextInteractionAsync shows
 * the first of them, or its whole group, through the interaction provider and records what it
 * showed, so the next call moves on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction;

public class AppInteraction : IDisposable
{
    private readonly IUserActionInteractionProvider _userActionInteractionProvider;
    private readonly ClientAppStoreFetcher _clientAppStoreFetcher;
    /// <summary>
    /// Remembers the ActionIdentifiers already shown; only the keys are read, and the stored value
    /// is always true.
    /// </summary>
    private readonly Dictionary<string, bool> _usedRemedies;
    private readonly string _displayName;

    public AppInteraction(IUserActionInteractionProvider userActionInteractionProvider,
        ClientAppStoreFetcher clientAppStoreFetcher, string displayName)
    {
        _userActionInteractionProvider = userActionInteractionProvider;
        _clientAppStoreFetcher = clientAppStoreFetcher;
        _displayName = displayName;
        _usedRemedies = new Dictionary<string, bool>();
    }

    public void Dispose()
    {
        // Removes whatever interaction the provider is currently showing.
        _userActionInteractionProvider.TryRemoveExisting();
    }

    public string GetAppUri()
    {
        return _clientAppStoreFetcher.GetClientApp().Data.Uri;
    }

    public string GetAppDisplayName()
    {
        return _clientAppStoreFetcher.GetClientApp().DisplayName;
    }

    public bool InteractionsExists()
    {
        return GetAvailableUserActions().Any();
    }

    public bool InteractionBlocked()
    {
        return _clientAppStoreFetcher.GetClientApp().IsBlocked();
    }

    /// <summary>
    /// Needs at least one available remedy, since First throws on an empty list; callers check
    /// InteractionsExists first. Example: available remedies A (group g), B (no group) and C (group
    /// g) give one screen with A and C, and the next call shows B alone.
    /// </summary>
    public async Task PrepareNextInteractionAsync(IUserActionEndListener userActionEndListener)
    {
        var availableRemedies = GetAvailableUserActions();
        var firstRemedy = availableRemedies.First();
        if (!string.IsNullOrEmpty(firstRemedy.GroupId))
        {
            await SetupMultipleUserActionAppInteractionAsync(
                availableRemedies.Where(remedy => remedy.GroupId == firstRemedy.GroupId).ToList(),
                userActionEndListener);
        }
        else
        {
            await SetupUserActionAppInteractionAsync(firstRemedy, userActionEndListener);
        }
    }

    private async Task SetupMultipleUserActionAppInteractionAsync(IList<ClientAppRemedy> clientAppRemedies,
        IUserActionEndListener userActionEndListener)
    {
        var firstRemedy = clientAppRemedies.First();
        Log.Info($"Triggering Remedy Action {firstRemedy.Type} with groupId {firstRemedy.GroupId} for the App Shortcut. Remedy count: {clientAppRemedies.Count()}");
        var consumables = new List<IConsumable>();
        foreach (var remedy in clientAppRemedies)
        {
            var consumable = RemedyCreation.CreateConsumable(remedy);
            consumables.Add(consumable);
            // Dictionary.Add throws if an ActionIdentifier repeats, so remedies in one group need
            // distinct identifiers; here each one is recorded before the provider call.
            _usedRemedies.Add(remedy.Params.ActionIdentifier, true);
        }

        await _userActionInteractionProvider.CreateMultipleUserInteractionsAsync(consumables, userActionEndListener,
            new ConsumableProperties()
                { ShowFullscreen = true, DisplayName = _displayName, Dismissible = true });
    }

    private async Task SetupUserActionAppInteractionAsync(ClientAppRemedy clientAppRemedy,
        IUserActionEndListener userActionEndListener)
    {
        Log.Info("Triggering Remedy Action " + clientAppRemedy.Type + " for the App Shortcut.");
        var userActionConsumable = RemedyCreation.CreateConsumable(clientAppRemedy);
        await _userActionInteractionProvider.CreateUserInteractionAsync(userActionConsumable, userActionEndListener,
            new ConsumableProperties()
                { ShowFullscreen = true, DisplayName = _displayName, Dismissible = true });
        // The remedy is recorded only after the provider call returns, so if that call throws the
        // remedy stays available.
        _usedRemedies.Add(clientAppRemedy.Params.ActionIdentifier, true);
    }

    private IList<ClientAppRemedy> GetAvailableUserActions()
    {
        // Inactive remedies never count, and the filter runs again on fresh store data at every
        // call.
        return _clientAppStoreFetcher.GetClientApp().Remedies
            .Where(remedy => remedy.Active && !_usedRemedies.ContainsKey(remedy.Params.ActionIdentifier))
            .ToList();
    }
}
