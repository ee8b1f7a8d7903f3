using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session logs out, tears down its connected logics and goes back to <see cref="LoggingInState"/>.
/// </summary>
public class DisconnectingState : SessionLogicState
{
    public DisconnectingState(SessionLogic logic) : base(logic)
    {
        InitializeConnectionStatus(ConnectionStatus.Disconnecting);
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessDisconnectingAsync().ConfigureAwait(false);
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is LoggingInState;
    }

    public override string ToString()
    {
        return "disconnecting";
    }
}
