/*
 * Drives the session logics held in a shared SessionCollection on each call to ProcessAsync.
 * Queued removals, additions and profile selections are applied in that order. Then the idle logic
 * sees all sessions, and only the current one is advanced. A profile switch suspends a logged-in
 * current session and lets the profile's group pick a session asynchronously, under a cancellation
 * source that AbortProfileSelection cancels. Whichever session ends up current is then resumed.
 * The current session lives in the collection, not here, and UI-facing calls are forwarded to it
 * when there is one.
 */
using System.Diagnostics;

using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic;

public class SessionCollectionLogic : IAsyncDisposable
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly SessionLogicFactory _sessionLogicFactory;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly SessionCollection _sessionCollection;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly IClientIdleLogic _idleLogic;

    /// <summary>
    /// Non-null only during ProcessSwitchSessionAsync, which creates it and then disposes and
    /// clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _profileSelectionCts;

    private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;
    private ISessionLogic? CurrentSessionLogic
    {
        get => _sessionCollection.CurrentSessionLogic;
        set => _sessionCollection.CurrentSessionLogic = value;
    }
    public event System.Action? OnSendCurrentState;
    public event FinishProfileSwitchDelegate? OnFinishProfileSwitch;
    public event Action<string?>? OnProfileSelected;

    public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection, IClientIdleLogic idleLogic)
    {
        _sessionLogicFactory = sessionLogicFactory;
        _sessionCollection = sessionCollection;
        _idleLogic = idleLogic;
    }

    public void AbortProfileSelection()
    {
        _profileSelectionCts?.Cancel();
    }

    /// <summary>
    /// True while a selection runs uncancelled or while selections are still queued. After
    /// AbortProfileSelection the running selection no longer counts, even before the source is
    /// cleared.
    /// </summary>
    public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false ||
                                           _sessionCollection.HasQueuedSessionSelections();

    public bool IsFallbackSession()
    {
        // A group weight of exactly 0 marks the fallback; a missing session, profile or grouping
        // yields false.
        return CurrentSessionLogic?.Profile?.Grouping?.Weight is 0;
    }

    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        // Requires a current session. Returns MinValue when the profile has no group entry,
        // otherwise the earliest UnavailableAt among the group's sessions.
        var profile = CurrentSessionLogic!.Profile;
        if (!_sessionCollection.TryGetSessionLogics(profile, out var sessionLogicsInGroup))
        {
            return DateTimeOffset.MinValue;
        }

        return sessionLogicsInGroup.Min(s => s.UnavailableAt);
    }

    public async Task<bool> ProcessAsync(Time currentTime)
    {
        // Removals run first. Removing the current session queues a new selection, which the
        // selection loop below handles in this same call.
        while (_sessionCollection.TryDequeueSessionRemoval(out var session))
        {
            await RemoveSessionAsync(session).ConfigureAwait(false);
        }

        while (_sessionCollection.TryDequeueSessionAddition(out var profile))
        {
            await CreateSessionLogicAsync(profile);
        }

        while (_sessionCollection.TryDequeueSessionSelection(out var profile))
        {
            await ProcessSwitchSessionAsync(currentTime, profile);
        }

        // With nothing current after the queues are drained, the highest-prioritized profile is
        // chosen. If none exists, the method returns false and no session is processed.
        if (CurrentSessionLogic == null)
        {
            var prioritizedProfile = _sessionCollection.GetFirstPrioritizedProfile();
            if (prioritizedProfile != null)
            {
                Log.Info("No current session logic, selecting the highest prioritized profile.");
                await ProcessSwitchSessionAsync(currentTime, prioritizedProfile);
            }
        }

        if (CurrentSessionLogic == null)
        {
            return false;
        }

        // The idle logic receives every session, while only the current one is advanced.
        await _idleLogic.ProcessAsync(currentTime, SessionLogics);
        await CurrentSessionLogic.ProcessAsync(currentTime);

        return true;
    }

    private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
    {
        Log.Info("Switching to " + profile.ToLogString());
        // Created before the state is sent, so listeners already see ProfileSelectionOngoing as
        // true.
        _profileSelectionCts = new CancellationTokenSource();
        OnSendCurrentState?.Invoke();
        var lastProfileId = CurrentSessionLogic?.Profile?.Id;
        if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() ?? false)
        {
            Log.Info("Suspending the previous " + CurrentSessionLogic.Profile.ToLogString());
            // The extra ProcessAsync pass lets the suspended session act on its suspension before
            // another session is chosen.
            await CurrentSessionLogic.SuspendAsync(false);
            await CurrentSessionLogic.ProcessAsync(currentTime);
        }

        // A profile with no group gets a one-element list holding a freshly created session.
        var sessionLogics = await FindOrCreateSessionLogicsAsync(profile);
        try
        {
            CurrentSessionLogic =
                await sessionLogics.SelectSessionLogicAsync(currentTime.ToDateTimeOffset(), _profileSelectionCts.Token);
        }
        catch (OperationCanceledException)
        {
            // The previous session stays current even though it was suspended above; the resume
            // step after the finally block reactivates it. With no previous session, one is picked
            // from the group by weight using a new Random.
            Log.Info("Profile selection was aborted by user. Keeping the previous profile.");
            if (CurrentSessionLogic == null)
            {
                Log.Info("No previous profile. Selecting profile in group.");
                CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
            }
        }
        finally
        {
            _profileSelectionCts.Dispose();
            _profileSelectionCts = null;
            if (CurrentSessionLogic?.Profile?.Id != null)
            {
                OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.Id);
            }

            // Login errors are cleared only when the profile changed and the new session shows no
            // license-expired error. With no current session, null == false is false, so nothing
            // is cleared.
            if (CurrentSessionLogic?.Profile?.Id != lastProfileId &&
                CurrentSessionLogic?.IsLicenseExpiredErrorMessage() == false)
            {
                CurrentSessionLogic?.ClearLoginErrorMessage();
            }

            CurrentSessionLogic?.ResetAllSitesDownTimeStamp();
            OnFinishProfileSwitch?.Invoke();
            OnSendCurrentState?.Invoke();
        }

        // Resumes the newly selected session, or the previous one kept after an abort, if it is
        // suspended.
        if (CurrentSessionLogic?.IsSuspended == true)
        {
            Log.Info("Resuming " + CurrentSessionLogic.Profile.ToLogString() + ".");
            CurrentSessionLogic.Resume();
        }

        Log.Info("Switched to " + (CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]") + ".");
    }

    private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
    {
        if (!_sessionCollection.TryGetSessionLogics(profile, out var foundLogics))
        {
            foundLogics = new List<ISessionLogic>(1) { await CreateSessionLogicAsync(profile) };
        }

        return foundLogics;
    }

    private void AddSessionLogic(ISessionLogic sessionLogic)
    {
        // A second session for a profile that already has one is not added.
        if (_sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
        {
            return;
        }
        SessionLogics.Add(sessionLogic);
    }

    private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
    {
        // A queued addition for a profile that already has a session returns the existing one
        // instead of creating another.
        if (_sessionCollection.TryGetSessionLogic(profile, out var foundSessionLogic))
        {
            Log.Warn("Session for " + profile.ToLogString() + " already exists ");
            return foundSessionLogic;
        }

        Log.Info("Creating session for " + profile.ToLogString() + ".");
        var sessionLogic = await _sessionLogicFactory.CreateAsync(profile);
        AddSessionLogic(sessionLogic);

        return sessionLogic;
    }

    private async Task RemoveSessionAsync(ISessionLogic session)
    {
        Log.Info("Removing session " + session.Profile.ToLogString() + ".");
        // A session not in the list is neither deselected nor disposed.
        if (!SessionLogics.Remove(session))
        {
            Log.Info("Could not find the session.");
            return;
        }
        if (session == CurrentSessionLogic)
        {
            CurrentSessionLogic = null;
            // The replacement is looked up with the removed profile as argument and queued for the
            // selection loop rather than selected here.
            _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
        }
        // Disposed only after it is out of the list and no longer current.
        await session.DisposeAsync().ConfigureAwait(false);
        OnSendCurrentState?.Invoke();
    }

    public async Task SuspendAsync()
    {
        if (CurrentSessionLogic != null)
        {
            await CurrentSessionLogic.SuspendAsync(false);
        }
    }

    public void Resume()
    {
        CurrentSessionLogic?.Resume();
    }

    /// <summary>
    /// OnFinishProfileSwitch fires even when there is no current session.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
    {
        CurrentSessionLogic?.Logout(removeCredentials, errorMessage);
        OnFinishProfileSwitch?.Invoke();
    }

    public void PortalBannerShown()
    {
        CurrentSessionLogic?.PortalBannerShown();
    }

    /// <summary>
    /// Requires a current session, as does the removal below; the null-forgiving access throws
    /// otherwise.
    /// </summary>
    public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
    {
        await CurrentSessionLogic!.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
    }

    public async Task RemoveProfileConfigurationUserActionAsync()
    {
        await CurrentSessionLogic!.AbortPendingUserActionsAsync(typeof(ProfileConfigurationUpdateAction)).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal is delegated to the collection, which clears its sessions.
        await _sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
    }
}
