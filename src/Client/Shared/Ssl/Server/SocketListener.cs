/*
 * Runs a listening socket supplied by the subclass and raises OnConnectionOpen for each accepted
 * connection from a background accept loop. Start creates the listener and then the loop. A socket
 * error while running replaces the listener and the loop goes on, while Dispose stops the loop and
 * closes the socket. With quitOnConnectionLost set, the loop ends after handing over the first
 * connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Ssl.Server;

public abstract class SocketListener : ICommunicationServer
{
    private readonly string _name;
    /// <summary>
    /// When true, only one connection is ever accepted, because the loop stops right after
    /// notifying it.
    /// </summary>
    private readonly bool _quitOnConnectionLost;
    private Socket? _listenerSocket;
    private bool _running;

    protected abstract Socket CreateListenerSocket();

    protected SocketListener(string name, bool quitOnConnectionLost = true)
    {
        _name = name;
        _quitOnConnectionLost = quitOnConnectionLost;
    }

    public event ConnectionOpenDelegate? OnConnectionOpen;

    public virtual void Dispose()
    {
        Log.Debug(LogExtensions.CreateCallerLog(_name, "Disposing"));
        _running = false;
        _listenerSocket?.Dispose();
    }

    public void Start()
    {
        StartNewListener();
        StartAcceptTask();
    }

    private void StartAcceptTask()
    {
        // Set before the task starts so the loop condition holds on its first check.
        _running = true;
        Task.Run(async () =>
        {
            while (_running)
            {
                try
                {
                    var communicationSocket = await _listenerSocket!.AcceptAsync();
                    if (communicationSocket != null)
                    {
                        NotifyOnConnectionOpen(new SocketCommunication(communicationSocket, _name));
                        if (_quitOnConnectionLost)
                        {
                            _running = false;
                            break;
                        }
                    }
                }
                catch (SocketException e)
                {
                    // We are not running anymore, ignore
                    if (!_running)
                    {
                        // Going back to the loop condition with _running false ends the task.
                        continue;
                    }

                    Log.Warn(LogExtensions.CreateCallerLog(_name, $"Listener stopped working unexpectedly: '{e.Message}'."));
                    StartNewListener();
                }
            }
        });
    }

    private void StartNewListener()
    {
        try
        {
            Log.Debug(LogExtensions.CreateCallerLog(_name, "Prepare listening."));
            // Any previous listener is closed before it is replaced, both at start and after a
            // failure.
            _listenerSocket?.Dispose();
            _listenerSocket = CreateListenerSocket();
            // int.MaxValue asks for the largest pending-connection queue the system allows.
            _listenerSocket.Listen(int.MaxValue);

            Log.Info(LogExtensions.CreateCallerLog(_name, $"Started listening on '{_listenerSocket.LocalEndPoint}'."));
        }
        catch (SocketException e)
        {
            Log.Fatal(LogExtensions.CreateCallerLog(_name, $"Couldn't start listening due to '{e.Message}'."));
            // Socket failures surface as IOException; other errors are rethrown unchanged.
            throw new IOException("Couldn't start listening socket.");
        }
        catch (Exception e)
        {
            Log.Fatal(LogExtensions.CreateCallerLog(_name, $"Error during listener start: '{e.Message}'."));
            throw;
        }
    }

    private void NotifyOnConnectionOpen(ICommunication socket)
    {
        OnConnectionOpen?.Invoke(socket);
    }
}
