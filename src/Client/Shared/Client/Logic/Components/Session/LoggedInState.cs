using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The user is logged in: the session runs its connected logics every tick and derives the connection status
/// from the connected sites. Until all sites are connected the status stays <see cref="ConnectionStatus.Connecting"/>
/// (or <see cref="ConnectionStatus.Reconnecting"/> after a loss) for the connecting status timeout.
/// </summary>
public class LoggedInState : SessionLogicState
{
    private readonly RetryTimer _connectingTimer;
    private ConnectionStatus _observedStatus;

    public LoggedInState(SessionLogic logic, int connectingStatusTimeout) : base(logic)
    {
        _connectingTimer = new RetryTimer(connectingStatusTimeout);
        InitializeConnectionStatus(ConnectionStatus.Connecting);
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSubLogicAsync(currentTime).ConfigureAwait(false);

        if (Logic.IsSuspended)
        {
            return;
        }

        UpdateConnectionStatus(currentTime);
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is DisconnectingState;
    }

    private void UpdateConnectionStatus(Time currentTime)
    {
        if (ConnectionStatus == ConnectionStatus.Connecting && _observedStatus != ConnectionStatus.Connecting)
        {
            // Just logged in or resumed.
            _connectingTimer.RestartTimer(currentTime);
        }

        UpdateConnectionStatus(currentTime, Logic.GetConnectedSites());
        _observedStatus = ConnectionStatus;
    }

    private void UpdateConnectionStatus(Time currentTime, SessionLogic.ConnectedSitesStatus connectedSites)
    {
        if (connectedSites == SessionLogic.ConnectedSitesStatus.All)
        {
            ConnectionStatus = ConnectionStatus.Connected;
            return;
        }

        switch (ConnectionStatus)
        {
            case ConnectionStatus.Connected:
                _connectingTimer.RestartTimer(currentTime);
                ConnectionStatus = ConnectionStatus.Reconnecting;
                return;
            case ConnectionStatus.Connecting:
            case ConnectionStatus.Reconnecting:
                if (!_connectingTimer.HasTimedOut(currentTime))
                {
                    return;
                }

                break;
        }

        ConnectionStatus = connectedSites == SessionLogic.ConnectedSitesStatus.None
            ? ConnectionStatus.NoneConnected
            : ConnectionStatus.PartiallyConnected;
    }

    public override string ToString()
    {
        return "logged in";
    }
}
