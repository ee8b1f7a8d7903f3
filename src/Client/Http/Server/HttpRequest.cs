using Shared.Http.Header;

namespace Shared.Http.Server;

/// <summary>
///     An HTTP request received by the server.
/// </summary>
public class HttpRequest
{
    public HttpRequest(HttpMethod method, HttpUri path, HttpHeaderDictionary headers, string body)
    {
        Method = method;
        Path = path;
        Headers = headers;
        Body = body;
    }

    public HttpMethod Method { get; }

    /// <summary>
    ///     The request target as sent (path and query).
    /// </summary>
    public HttpUri Path { get; }

    public HttpHeaderDictionary Headers { get; }

    public string Body { get; }
}
