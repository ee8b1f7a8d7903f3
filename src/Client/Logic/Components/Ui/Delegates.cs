/*
 * Declares delegate types for UI-logic callbacks, plus IProcessingAction, which exposes a
 * Processing flag and an event raised when processing ends.
 */
using System.Threading.Tasks;

using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public delegate void SendCurrentStateDelegate();

public interface IProcessingAction
{
    event ProcessingDoneDelegate OnProcessingDone;

    bool Processing { get; }
}

public delegate void AppCancelledDelegate(string id);

/// <summary>
/// The only delegate here that returns Task, so its handlers can be awaited.
/// </summary>
public delegate Task AppTriggeredDelegate(string id);

public delegate void ReadyDelegate();

public delegate void CleanUpStateDelegate();

/// <summary>
/// Returns bool; when several handlers are attached, a direct invocation yields only the last
/// handler's value.
/// </summary>
public delegate bool RefreshSelectedProfileDelegate();

public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);

public delegate void SuspendOrResumeDelegate();

public delegate void OnStateChangeDelegate(ActionState state);

public delegate void ProcessingDoneDelegate();

public delegate void ShutdownDelegate();

public delegate void MessageOfTheDayConfirmedDelegate(string collective, string message);

public delegate void SendStoredSettingsDelegate(string blob);
