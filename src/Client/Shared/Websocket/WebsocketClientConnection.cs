/*
 * Client side of the WebSocket upgrade: ConnectWebsocket writes the handshake request, takes a
 * single Read as the whole response and passes it to Upgrade. Upgrade checks the status code and
 * Sec-WebSocket-Accept before starting the shared frame logic.
 */
using System.Security.Cryptography;

namespace Shared.Websocket;

using System.Text;
using Base.Stream.Interfaces;
using Http;
using Http.Header;
using Debug;
using Security;

public class WebsocketClientConnection(ICommunication stream, string name) : WebsocketConnection(stream, true, name)
{
    /// <summary>
    /// Appended to the handshake key before hashing on both sides; the server class reads it from
    /// here.
    /// </summary>
    public const string ServerGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    public void ConnectWebsocket(Uri uri, string? acceptHeader = null)
    {
        Status = WebsocketStatus.Connecting;

        var handShakeString = WebsocketRequestHandshake.GenerateWebsocketRequestHandshake(uri, acceptHeader, out var key);

        var data = Encoding.UTF8.GetBytes(handShakeString);
        Stream.Send(data);

        var handshakeResponse = Stream.Read();
        Upgrade(handshakeResponse, key);
    }

    private void Upgrade(byte[] handshakeResponse, string secretKey)
    {
        var reader = new HttpResponseReader();
        var result = reader.FeedData(handshakeResponse);

        // The response must arrive in that one read; a partial response is not read further and
        // throws.
        if (result == null)
            throw new IOException("Incomplete response");

        if (!result.Code.IsSuccess)
            throw result.Code.ToException(new HttpResponseMessage(result.CodeText), result.Headers, result.Body);

        var acceptHeader = result.Headers.GetString(new HttpHeaderName("Sec-WebSocket-Accept"));
        var concat = Encoding.UTF8.GetBytes(secretKey + ServerGuid);
        var hash = Convert.ToBase64String(Sha1Digest.ComputeHash(concat));

        // A mismatch means the accept value was not derived from this request's key, so the
        // connection is refused with an IOException.
        if (acceptHeader != hash)
            throw new IOException("Websocket handshake error");

        Log.Debug("Handshake successful!");
        // frames the server sent right after its response came in the same read
        StartLogic(handshakeResponse[HttpHeaderParser.FindSectionEnd(handshakeResponse, 0)..]);
    }
}
