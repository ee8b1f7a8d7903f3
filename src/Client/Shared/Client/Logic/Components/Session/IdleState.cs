using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// State of a session that has just been created; it only leads to <see cref="LoggingInState"/>.
/// </summary>
public class IdleState : SessionLogicState
{
    public IdleState(SessionLogic logic) : base(logic)
    {
        InitializeConnectionStatus(ConnectionStatus.Idle);
    }

    public override Task ProcessAsync(Time currentTime)
    {
        return Task.CompletedTask;
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is LoggingInState;
    }

    public override string ToString()
    {
        return "idle";
    }
}
