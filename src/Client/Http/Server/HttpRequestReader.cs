using System.Text;
using Shared.Http.Header;

namespace Shared.Http.Server;

/// <summary>
///     Assembles HTTP/1.1 requests (body framed by Content-Length) from the octets read from a connection.
/// </summary>
public class HttpRequestReader
{
    private byte[] _buffer = Array.Empty<byte>();
    private HttpRequestReaderState _state = HttpRequestReaderState.WaitingForHeader;
    private HttpMethod _method;
    private HttpUri _path;
    private HttpHeaderDictionary _headers;
    private int _contentLength;

    /// <returns>The request once it is complete, otherwise null (feed more data).</returns>
    public HttpRequest FeedData(byte[] data)
    {
        _buffer = HttpHeaderParser.Append(_buffer, data);

        if (_state == HttpRequestReaderState.WaitingForHeader)
        {
            if (!HttpHeaderParser.TryReadHeader(ref _buffer, out var requestLine, out _headers))
            {
                return null;
            }

            var parts = requestLine.Split(' ');
            if (parts.Length != 3)
            {
                throw new IOException($"Invalid HTTP request line '{requestLine}'.");
            }

            _method = MethodFromString(parts[0]);
            _path = new HttpUri(parts[1]);
            _contentLength = HttpHeaderParser.GetContentLength(_headers);
            _state = HttpRequestReaderState.WaitingForPayload;
        }

        if (!HttpHeaderParser.TryTake(ref _buffer, _contentLength, out var payload))
        {
            return null;
        }

        _state = HttpRequestReaderState.WaitingForHeader;
        return new HttpRequest(_method, _path, _headers, Encoding.UTF8.GetString(payload));
    }

    /// <param name="method">Upper-case method name, e.g. "POST".</param>
    public static HttpMethod MethodFromString(string method)
    {
        return method switch
        {
            "GET" => HttpMethod.Get,
            "POST" => HttpMethod.Post,
            "PUT" => HttpMethod.Put,
            "DELETE" => HttpMethod.Delete,
            _ => throw new FormatException($"Unsupported HTTP method '{method}'.")
        };
    }
}
