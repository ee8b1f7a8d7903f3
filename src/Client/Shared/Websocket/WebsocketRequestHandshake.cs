/*
 * Builds the client's HTTP GET upgrade request for the URI's path and query, with WebSocket
 * version 13 and an optional Accept header. The Sec-WebSocket-Key value is returned through key so
 * the caller can check the server's Sec-WebSocket-Accept.
 */
namespace Shared.Websocket;

using Http.Header;

public static class WebsocketRequestHandshake
{
    public static string GenerateWebsocketRequestHandshake(Uri url, string? acceptHeader, out string key)
    {
        HttpHeaderDictionary headers = new();

        headers.Add(new HttpHeaderName("Upgrade"), new HttpHeaderValue("websocket"));
        headers.Add(new HttpHeaderName("Host"), new HttpHeaderValue(url.Host));
        headers.Add(new HttpHeaderName("Connection"), new HttpHeaderValue("Upgrade"));

        headers.Add(new HttpHeaderName("Sec-WebSocket-Version"), new HttpHeaderValue("13"));

        key = "dGhlIHNhbXBsZSBub25jZQ==";
        headers.Add(new HttpHeaderName("Sec-WebSocket-Key"), new HttpHeaderValue(key));

        if (acceptHeader != null)
            headers.Add(new HttpHeaderName("Accept"), new HttpHeaderValue(acceptHeader));

        var uri = new HttpUri(url.PathAndQuery);
        return HttpRequestHeader.Write(HttpMethod.Get, uri, headers);
    }
}
