/*
 * Server side of the WebSocket upgrade: Start blocks on the stream until a full HTTP request has
 * been parsed and records X-Forwarded-For. It then either answers 403 and returns false, or
 * answers 101 and hands the connection to the shared frame logic in the base class. When a UI
 * token is given, the client must offer it as a subprotocol, and the matching subprotocol is
 * echoed in the 101 response.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using System.Linq;
using Shared.Debug;
using Shared.Websocket.Security;

namespace Shared.Websocket.Server;

public class WebsocketServerConnection(ICommunication stream, string name) : WebsocketConnection(stream, false, $"{name} Server")
{
    private const string UiProtocolPrefix = "evsatix-ui.";

    public string? XForwardedFor { get; private set; }
    
    public bool Start(string? uiAuthToken = null)
    {
        Status = WebsocketStatus.Open;

        HttpRequestReader httpReader = new();
        HttpRequest request;
        // Keeps reading until HttpRequestReader reports a complete request; it returns null while
        // the request is still partial.
        do
        {
            var data = Stream.Read();
            request = httpReader.FeedData(data);
        } while (request == null);

        // Check the X-Forwarded-For header to see if we have a real IP address
        XForwardedFor = request.Headers.GetString("X-Forwarded-For");

        var (authorized, selectedProtocol) = IsAuthorized(request, uiAuthToken);
        if (!authorized)
        {
            SendRejectResponse();
            return false;
        }

        SendHandshakeResponse(request, selectedProtocol);
        StartLogic();
        return true;
    }

    private static (bool Authorized, string? SelectedProtocol) IsAuthorized(HttpRequest request, string? uiAuthToken)
    {
        // With no token configured every request is accepted and no subprotocol is selected, so
        // the response carries no Sec-WebSocket-Protocol header.
        if (string.IsNullOrEmpty(uiAuthToken))
        {
            return (true, null);
        }

        var protocol = request.Headers.GetString("Sec-WebSocket-Protocol");
        if (string.IsNullOrWhiteSpace(protocol))
        {
            Log.Warn("WebSocket auth failed: missing protocol header.");
            return (false, null);
        }

        var expectedProtocol = UiProtocolPrefix + uiAuthToken;
        // Example: with token abc and a header listing chat and then the prefix followed by abc,
        // splitting and trimming gives two entries. The second equals UiProtocolPrefix plus the
        // token under case-sensitive ordinal comparison, so the request is accepted and that entry
        // is echoed.
        var requestedProtocols = protocol
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(protocol => protocol.Trim());

        if (requestedProtocols.Contains(expectedProtocol, StringComparer.Ordinal))
        {
            return (true, expectedProtocol);
        }

        Log.Warn("WebSocket auth failed: invalid protocol token.");
        return (false, null);
    }

    private void SendHandshakeResponse(HttpRequest request, string? selectedProtocol)
    {
        var key = request.Headers.GetString("Sec-WebSocket-Key");
        // The accept value is the Base64 of the Sha1Digest hash of the client's key followed by
        // the fixed ServerGuid, the same computation the client repeats to check this response.
        var concat = key + WebsocketClientConnection.ServerGuid;
        var bytesToHash = System.Text.Encoding.UTF8.GetBytes(concat);
        var sha1hash = Sha1Digest.ComputeHash(bytesToHash);
        var webSocketKeyHash = Convert.ToBase64String(sha1hash);

        var headers = new HttpHeaderDictionary();
        headers.Add(new HttpHeaderName("Connection"), new HttpHeaderValue("Upgrade"));
        headers.Add(new HttpHeaderName("Upgrade"), new HttpHeaderValue("websocket"));
        headers.Add(new HttpHeaderName("Sec-WebSocket-Accept"), new HttpHeaderValue(webSocketKeyHash));
        if (!string.IsNullOrWhiteSpace(selectedProtocol))
        {
            headers.Add(new HttpHeaderName("Sec-WebSocket-Protocol"), new HttpHeaderValue(selectedProtocol));
        }

        var response = new HttpResponse(
            headers,
            new HttpResponseCode(101),
            "Switching Protocols\r",
            string.Empty,
            "HTTP/1.1");

        HttpResponseWriter.WriteResponse(Stream, response);
    }

    private void SendRejectResponse()
    {
        var headers = new HttpHeaderDictionary();
        headers.Add(new HttpHeaderName("Connection"), new HttpHeaderValue("close"));

        var response = new HttpResponse(
            headers,
            new HttpResponseCode(403),
            "Forbidden\r",
            string.Empty,
            "HTTP/1.1");

        HttpResponseWriter.WriteResponse(Stream, response);
    }
}
