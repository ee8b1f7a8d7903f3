/*
 * Runs the press of an app shortcut: it keeps at most one AppInteraction, shows its remedies batch
 * by batch, and launches the app's URI once none remain. The provider reports a finished user
 * action through UserActionFinished, which only sets a flag; the next SynchronizeInteractionsAsync
 * call sees the flag and advances. When the remedies run out, an error is caught or a new app is
 * pressed, DisposeAppInteraction clears both the flag and the interaction.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction;

public class AppInteractionHandler : IUserActionEndListener
{
    private readonly ClientAppStore _clientAppStore;
    private readonly IUserActionInteractionProvider _userActionInteractionProvider;
    private readonly IAppLauncher _appLauncher;
    private AppInteraction _existingAppInteraction;
    private bool _processNextInteraction;

    public AppInteractionHandler(ClientAppStore clientAppStore,
        IUserActionInteractionProvider userActionInteractionProvider, IAppLauncher appLauncher)
    {
        _clientAppStore = clientAppStore;
        _userActionInteractionProvider = userActionInteractionProvider;
        _appLauncher = appLauncher;
    }

    public async Task HandleAppPressedAsync(string id)
    {
        Log.Info($"Starting the process for App Shortcut '{id}'.");
        if (_existingAppInteraction != null)
        {
            DisposeAppInteraction();
        }

        // A MissingIdException thrown here is not caught, so the caller sees it.
        if (!_clientAppStore.StoredAppExists(id))
            throw new MissingIdException("Could not retrieve stored client app with ID '" + id + "'");
        var storeFetcher = new ClientAppStoreFetcher(id, _clientAppStore);
        var app = storeFetcher.GetClientApp();
        _existingAppInteraction = new AppInteraction(_userActionInteractionProvider, storeFetcher, app.DisplayName);
        await NextUserActionInteractionAsync();
    }

    public void HandleAppCancelled(string id)
    {
        _existingAppInteraction?.Dispose();
        _existingAppInteraction = null;
    }

    public async Task SynchronizeInteractionsAsync()
    {
        if (!_processNextInteraction)
        {
            return;
        }

        // The flag is cleared before awaiting, so one finished action advances the flow only once.
        _processNextInteraction = false;
        await NextUserActionInteractionAsync();
    }

    private async Task NextUserActionInteractionAsync()
    {
        if (_existingAppInteraction == null)
        {
            Log.Warn("App Shortcut is not available for interaction.");
            return;
        }

        try
        {
            // If remedies remain, the interaction stays alive and waits for the next finished
            // action; otherwise the app is launched.
            if (_existingAppInteraction.InteractionsExists())
            {
                await _existingAppInteraction.PrepareNextInteractionAsync(this);
                return;
            }

            await AppInteractionFinishedAsync().ConfigureAwait(false);
        }
        catch (MissingIdException e)
        {
            // The store fetcher raises this when the app has left the store between steps.
            Log.Warn("Failed to prepare user interaction on app with message '" + e.Message + "'");
        }

        // After a launch this is a no-op, since AppInteractionFinishedAsync has already disposed
        // the interaction.
        DisposeAppInteraction();
    }

    public void UserActionFinished()
    {
        _processNextInteraction = true;
    }

    private async Task AppInteractionFinishedAsync()
    {
        // The URI and name are read before disposal; a MissingIdException here reaches the catch
        // in NextUserActionInteractionAsync.
        var uri = _existingAppInteraction.GetAppUri();
        var source = _existingAppInteraction.GetAppDisplayName();
        if (!_existingAppInteraction.InteractionBlocked())
        {
            try
            {
                await _appLauncher.LaunchAsync(uri, source).ConfigureAwait(false);
            }
            catch (ErrorMessageException e)
            {
                // Only ErrorMessageException is logged; any other exception from the launcher
                // propagates.
                Log.Error("App " + uri + " crashed unexpectedly. " + e.Message);
            }
        }
        else
        {
            Log.Info("AppShortcut URL was prevented from opening. " + uri);
        }

        DisposeAppInteraction();
    }

    private void DisposeAppInteraction()
    {
        _processNextInteraction = false;
        _existingAppInteraction?.Dispose();
        _existingAppInteraction = null;
    }
}
