/*
 * Drives the client through three states, idle, setup and profile, from a polling loop. StartAsync
 * calls ProcessAsync repeatedly, and each pass first applies any queued state and then lets the
 * current state call back into ProcessSetupAsync or ProcessProfileAsync. State changes go through
 * the current state's DoTransitionAsync, which accepts idle to any state, setup to profile and
 * profile to setup, and runs DiscardStateAsync and PrepareStateAsync around the switch. Events
 * from StatusProvider and SetupLogic only queue or clear a pending state, and the loop applies
 * that state on its next pass.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic;

/// <summary>
///
/// The BusinessLogic class is a central part of the architecture. The BusinessLogic contains a collection of possible
/// states the client should be in. At any given point the client should be in one of these states.
/// The central responsibility of the class is to handle transition between different states in a proper way and dispatch
/// it's processing to the internal state.
///
/// </summary>
public class BusinessLogic : IStateLogic
{
    private readonly SetupLogic _setupLogic;
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    /// <summary>
    /// Milliseconds the loop sleeps between passes, passed to Thread.Sleep.
    /// </summary>
    private readonly int _processLoopWait;
    private readonly bool _waitForReady;
    /// <summary>
    /// Starts as IdleState and is replaced only after the current state's DoTransitionAsync accepts
    /// the new one.
    /// </summary>
    private BusinessLogicState _internalState;
    /// <summary>
    /// A single pending slot: a later QueueState overwrites an earlier one, and
    /// HandleOnCleanUpState empties it.
    /// </summary>
    private BusinessLogicState? _queuedState;

    public static BusinessLogic Create(SetupLogic setupLogic, StatusProvider statusProvider,
        SessionCollectionLogic sessionCollectionLogic, int processLoopWait, bool waitForReady = true)
    {
        return new BusinessLogic(setupLogic, statusProvider, sessionCollectionLogic, processLoopWait, waitForReady);
    }

    /// <summary>
    /// With waitForReady set this returns at once, and leaving idle waits for
    /// StatusProvider.OnReady. Otherwise it switches straight to SetupState, which idle always
    /// accepts.
    /// </summary>
    public async Task WaitForReady()
    {
        if (_waitForReady)
        {
            return;
        }

        await UpdateInternalStateAsync(new SetupState(this));
    }

    private BusinessLogic(SetupLogic setupLogic, StatusProvider statusProvider,
        SessionCollectionLogic sessionCollectionLogic, int processLoopWait, bool waitForReady = true)
    {
        _internalState = new IdleState(this);
        _processLoopWait = processLoopWait;
        _waitForReady = waitForReady;
        _setupLogic = setupLogic;
        // These handlers are attached here and detached in DisposeAsync, so a disposed instance
        // stops reacting to the events.
        _setupLogic.OnSetupWillBeUpdated += HandleOnSetupWillBeUpdated;
        _sessionCollectionLogic = sessionCollectionLogic;
        _statusProvider = statusProvider;
        _statusProvider.OnReady += HandleOnReady;
        _statusProvider.OnCleanUpState += HandleOnCleanUpState;
        _statusProvider.OnShutdown += HandleOnShutdown;
    }

    /// <summary>
    /// Read at the top of every loop pass and in ProcessSetupAsync; cleared by Shutdown and by the
    /// shutdown event.
    /// </summary>
    private bool _keepRunning = true;

    public async ValueTask DisposeAsync()
    {
        Log.Debug("Begin dispose");
        // Sessions are disposed before the loop is told to stop, and the event handlers are
        // removed after that.
        await _sessionCollectionLogic.DisposeAsync().ConfigureAwait(false);
        Shutdown();
        _setupLogic.OnSetupWillBeUpdated -= HandleOnSetupWillBeUpdated;
        _statusProvider.OnReady -= HandleOnReady;
        _statusProvider.OnCleanUpState -= HandleOnCleanUpState;
        _statusProvider.OnShutdown -= HandleOnShutdown;
        Log.Debug("Dispose completed");
        GC.SuppressFinalize(this);
    }

    public void Shutdown()
    {
        _keepRunning = false;
    }


    public async Task StartAsync()
    {
        // The flag is checked only between passes, so a pass already running finishes before the
        // loop exits.
        while (_keepRunning)
        {
            Time currentTime = Time.GetTimeInSecondsSinceStart();
            await ProcessAsync(currentTime);
            // Holds the current thread for _processLoopWait milliseconds before the next pass.
            Thread.Sleep(_processLoopWait);
        }
    }

    private async Task ProcessAsync(Time currentTime)
    {
        // Queued changes are applied before the current state runs, so a state queued during one
        // pass takes effect at the start of the next.
        await UpdateToQueuedStateAsync();
        await _internalState.ProcessAsync(currentTime);
    }

    public async Task ProcessSetupAsync(Time currentTime)
    {
        // Process reports whether setup has finished; until it does, the client stays in
        // SetupState and this runs again on the next pass.
        bool setupFinished = _setupLogic.Process(currentTime);
        // A shutdown requested during setup keeps the client out of ProfileState.
        if (setupFinished is false || _keepRunning is false)
        {
            return;
        }

        // When called from SetupState, which accepts ProfileState, this switch passes its check.
        await UpdateInternalStateAsync(new ProfileState(this));
    }

    public async Task ProcessProfileAsync(Time currentTime)
    {
        bool stillHasProfile = await _sessionCollectionLogic.ProcessAsync(currentTime);
        if (stillHasProfile)
        {
            return;
        }

        // The change is queued rather than applied directly, so it happens at the start of the
        // next pass. Leaving ProfileState runs DiscardStateAsync, which processes the sessions
        // once more.
        QueueState(new SetupState(this));
    }

    public Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug($"Prepare state '{internalState.PrintClassName()}'");
        // Example: entering SetupState with Setup.Created false and no migration pending sends the
        // state. With a created setup or a pending migration, nothing is sent. Entering
        // ProfileState always sends it.
        if ((internalState is SetupState && _statusProvider.AppSettings.Setup.Created is false && _setupLogic.WillMigrate is false)
            || internalState is ProfileState) // only when creating a new setup
        {
            _statusProvider.SendCurrentState();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called by DoTransitionAsync for the state being left, before PrepareStateAsync runs for the
    /// new one.
    /// </summary>
    public async Task DiscardStateAsync(IInternalState internalState)
    {
        Log.Debug($"Discard state '{internalState.PrintClassName()}'");
        if (internalState is ProfileState)
        {
            // The sessions of removed profiles end before the setup is loaded again
            await _sessionCollectionLogic.ProcessAsync(Time.GetTimeInSecondsSinceStart());
        }
    }

    private void QueueState(BusinessLogicState queuedState)
    {
        Log.Debug($"Queuing state '{queuedState.PrintClassName()}'");
        _queuedState = queuedState;
    }

    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState is null)
        {
            return;
        }
        Log.Debug($"Queued state ['{_queuedState}']");

        // The slot is cleared even when the current state refuses the transition, so a refused
        // change is dropped rather than retried.
        await UpdateInternalStateAsync(_queuedState);
        _queuedState = null;
    }

    private async Task UpdateInternalStateAsync(BusinessLogicState newState)
    {
        // The old state decides validity. On refusal, _internalState keeps its value and nothing
        // is logged.
        bool transitionSucceeded = await _internalState.DoTransitionAsync(newState);
        if (transitionSucceeded is false)
        {
            return;
        }

        Log.Debug($"NewLogicState ['{newState}', prev '{_internalState}']");
        _internalState = newState;
    }

    private void HandleOnReady()
    {
        // A ready signal queues setup only from idle; in every other state it is ignored.
        if (_internalState is IdleState)
        {
            QueueState(new SetupState(this));
        }
    }

    private void HandleOnCleanUpState()
    {
        // Drops any pending change without touching the current state.
        _queuedState = null;
    }

    private void HandleOnShutdown()
    {
        Log.Debug("Shutdown requested");
        _keepRunning = false;
    }

    private void HandleOnSetupWillBeUpdated()
    {
        // Idle and setup are left alone; from profile, the client goes back to setup on the next
        // pass.
        if (_internalState is IdleState or SetupState)
        {
            return;
        }

        QueueState(new SetupState(this));
    }
}

/// <summary>
/// Base for the client states; each one holds this BusinessLogic as Logic and defines which target
/// states it accepts.
/// </summary>
public abstract class BusinessLogicState(BusinessLogic logic) : InternalState<BusinessLogic>(logic);

internal class IdleState : BusinessLogicState
{
    public IdleState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        // Idle accepts any target, so it can move to setup or directly to profile.
        return true;
    }

    public override Task ProcessAsync(Time currentTime)
    {
        // Idle does no work on a pass.
        return Task.CompletedTask;
    }

    public override string ToString()
    {
        return "idle";
    }
}

internal class SetupState : BusinessLogicState
{
    public SetupState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        // Setup can only move on to profile.
        return newState is ProfileState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSetupAsync(currentTime);
    }

    public override string ToString()
    {
        return "setup";
    }
}

internal class ProfileState : BusinessLogicState
{
    public ProfileState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        // Profile can only fall back to setup.
        return newState is SetupState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessProfileAsync(currentTime);
    }

    public override string ToString()
    {
        return "profile";
    }
}
