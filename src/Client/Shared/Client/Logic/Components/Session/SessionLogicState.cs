using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Base class of the states of <see cref="SessionLogic"/>. Every state carries the connection status shown for it;
/// a change of it is reported to the session.
/// </summary>
public abstract class SessionLogicState(SessionLogic logic) : InternalState<SessionLogic>(logic)
{
    private ConnectionStatus _connectionStatus;

    public ConnectionStatus ConnectionStatus
    {
        get => _connectionStatus;
        set
        {
            if (_connectionStatus == value)
            {
                return;
            }

            _connectionStatus = value;
            Logic.HandleConnectionStatusChanged();
        }
    }

    /// <summary>
    /// Sets the status without reporting it (used while the state is not active yet).
    /// </summary>
    protected void InitializeConnectionStatus(ConnectionStatus connectionStatus)
    {
        _connectionStatus = connectionStatus;
    }
}
