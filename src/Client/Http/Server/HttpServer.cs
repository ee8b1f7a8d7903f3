using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Server.Interfaces;
using Shared.Ssl.Server;

namespace Shared.Http.Server;

/// <summary>
///     HTTP/1.1 server on a loopback port: every request of a (keep-alive) connection is answered by the executor.
/// </summary>
public class HttpServer : IDisposable
{
    private readonly IHttpExecutor _executor;
    private readonly string _name;
    private readonly TcpSocketListener _listener;

    public HttpServer(int port, IHttpExecutor executor, string name)
    {
        _executor = executor;
        _name = name;
        _listener = new TcpSocketListener(port, name, quitOnConnectionLost: false);
        _listener.OnConnectionOpen += OnConnectionOpen;
    }

    internal void Start()
    {
        _listener.Start();
    }

    public void Dispose()
    {
        _listener.OnConnectionOpen -= OnConnectionOpen;
        _listener.Dispose();
    }

    private void OnConnectionOpen(ICommunication client)
    {
        Task.Run(() => ServeAsync(client));
    }

    private async Task ServeAsync(ICommunication client)
    {
        using (client)
        {
            var reader = new HttpRequestReader();
            try
            {
                while (true)
                {
                    // a request that came in the same read as the previous one is already buffered
                    var request = reader.FeedData(Array.Empty<byte>());
                    while (request == null)
                    {
                        request = reader.FeedData(await client.ReadAsync().ConfigureAwait(false));
                    }

                    var response = await _executor.Execute(request).ConfigureAwait(false);
                    if (response == null)
                    {
                        return;
                    }

                    HttpResponseWriter.WriteResponse(client, response);

                    if (string.Equals(request.Headers.GetString("Connection"), "close", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
            }
            catch (IOException)
            {
                // the client has closed the connection
            }
            catch (Exception e)
            {
                Log.Warn($"{_name}: request failed: {e.Message}");
            }
        }
    }
}
