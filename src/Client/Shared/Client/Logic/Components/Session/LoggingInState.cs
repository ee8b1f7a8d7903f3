using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session runs its login logic until the user is logged in.
/// </summary>
public class LoggingInState : SessionLogicState
{
    public LoggingInState(SessionLogic logic) : base(logic)
    {
        InitializeConnectionStatus(ConnectionStatus.Idle);
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessLoggingInAsync(currentTime).ConfigureAwait(false);
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is LoggedInState;
    }

    public override string ToString()
    {
        return "logging in";
    }
}
