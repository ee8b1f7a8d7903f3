/*
 * Groups ConnectionStatus values into connected, logged-in and disconnected checks.
 */
namespace Shared.Client.Logic.Components.Ui;

public static class ConnectionStatusExtensions
{
    public static bool IsConnected(this ConnectionStatus connectionStatus)
    {
        // Relies on the enum's declared order: every value from Connected through Reconnecting
        // counts as connected.
        return connectionStatus is
            >= ConnectionStatus.Connected
            and <= ConnectionStatus.Reconnecting;
    }

    public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
    {
        // Connecting counts as logged in even though it is not yet connected.
        return connectionStatus.IsConnected() || connectionStatus == ConnectionStatus.Connecting;
    }

    public static bool IsDisconnected(this ConnectionStatus connectionStatus)
    {
        return connectionStatus is
            ConnectionStatus.Idle or
            ConnectionStatus.Disconnecting;
    }
}
