using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server.Factory;

public static class HttpServerFactory
{
    /// <summary>
    ///     Creates a server listening on the loopback port.
    /// </summary>
    public static HttpServer CreateServer(int port, IHttpExecutor executor, string name)
    {
        var server = new HttpServer(port, executor, name);
        server.Start();
        return server;
    }
}
