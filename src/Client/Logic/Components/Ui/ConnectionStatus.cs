/*
 * Overall session connection states, from idle through disconnecting.
 */
namespace Shared.Client.Logic.Components.Ui;

public enum ConnectionStatus
{
    Idle,
    Connecting,
    PartiallyConnected,
    NoneConnected,
    Connected,
    Reconnecting,
    Disconnecting
}
