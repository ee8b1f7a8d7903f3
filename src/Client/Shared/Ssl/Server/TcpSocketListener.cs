/*
 * Listens for TCP connections on the given port of the loopback address, so only connections from
 * the same machine are accepted.
 */
using System.Net;
using System.Net.Sockets;

namespace Shared.Ssl.Server;

public class TcpSocketListener : SocketListener
{
    private readonly int _port;

    /// <summary>
    /// quitOnConnectionLost defaults to true, so this listener takes a single connection unless
    /// told otherwise.
    /// </summary>
    public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true) : base(name, quitOnConnectionLost)
    {
        _port = port;
    }

    protected override Socket CreateListenerSocket()
    {
        var listenerSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        listenerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        listenerSocket.Bind(new IPEndPoint(IPAddress.Loopback, _port));
        return listenerSocket;
    }
}
