using System.IO;
using System.Net.Sockets;

namespace Shared.Ssl.Server;

public class UnixSocketListener : SocketListener
{
    private readonly string _path;
    private readonly bool _restrictAccess;

    public UnixSocketListener(string path, string name, bool restrictAccess, bool quitOnConnectionLost = true) : base(name, quitOnConnectionLost)
    {
        _path = path;
        _restrictAccess = restrictAccess;
    }

    protected override Socket CreateListenerSocket()
    {
        File.Delete(_path);
        var listenerSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listenerSocket.Bind(new UnixDomainSocketEndPoint(_path));
        if (_restrictAccess)
        {
            File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return listenerSocket;
    }
}
