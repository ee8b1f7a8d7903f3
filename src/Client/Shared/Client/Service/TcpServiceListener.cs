/*
 * Accepts TCP connections on the given port and serves each one as a websocket connection to a
 * live app. Start must be called before any connections are accepted. Each opened connection is
 * started as a websocket with the UI auth token and then passed to LiveAppHandler; the underlying
 * connection is disposed if either step fails. The shutdown callback from LiveAppHandler is
 * re-raised as OnShutdown.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Ssl.Server;
using Shared.Websocket.Server;

namespace Shared.Client.Service;

public class TcpServiceListener : IServiceListener
{
    private readonly TcpSocketListener _tcpListener;
    private readonly LiveAppHandler _liveAppHandler;
    private readonly string? _uiAuthToken;

    public event Action? OnShutdown;

    public TcpServiceListener(EmpowerLiveAppFactory empowerLiveAppFactory, int port, bool quitOnConnectionLost, string? uiAuthToken = null)
    {
        // The lambda reads OnShutdown when it runs, so handlers subscribed after construction are
        // still called.
        _liveAppHandler = new LiveAppHandler(empowerLiveAppFactory, quitOnConnectionLost, () =>
        {
            OnShutdown?.Invoke();
        });
        _tcpListener = new TcpSocketListener(port, "Service", false);
        _tcpListener.OnConnectionOpen += Listener_OnConnectionOpen;
        _uiAuthToken = uiAuthToken;
    }

    /// <summary>
    /// The listener is disposed before the live app handler, and killConnections is passed on to
    /// the handler; the parameterless Dispose passes true.
    /// </summary>
    public void Dispose(bool killConnections)
    {
        _tcpListener.Dispose();
        _liveAppHandler.Dispose(killConnections);
    }

    public void Dispose()
    {
        Dispose(true);
    }

    public void Start()
    {
        _tcpListener.Start();
    }

    public Task<bool> PingAsync(int timeoutMilliseconds)
    {
        return _liveAppHandler.PingAsync(timeoutMilliseconds);
    }

    private void Listener_OnConnectionOpen(ICommunication octetCommunication)
    {
        // The work runs through Task.Run, so this event handler returns before the websocket start
        // completes.
        Task.Run(() =>
        {
            WebsocketServerConnection webSocketCommunication = new(octetCommunication, "Service Listener");
            if (webSocketCommunication.Start(_uiAuthToken!) is false)
            {
                octetCommunication.Dispose();
                return;
            }

            // A null result means no live app was created, so the raw connection is closed.
            IDisposable? app = _liveAppHandler.CreateLiveApp(webSocketCommunication);
            if (app is null)
            {
                octetCommunication.Dispose();
            }
        });
    }
}
