using System.Globalization;
using System.Text;
using Shared.Http.Header;

namespace Shared.Http;

/// <summary>
///     Assembles an HTTP/1.1 response from the octets read from a connection. The body is framed by Content-Length or
///     chunked transfer encoding.
/// </summary>
public class HttpResponseReader
{
    private byte[] _buffer = Array.Empty<byte>();
    private MemoryStream _body = new();
    private HttpReaderState _state = HttpReaderState.WaitingForHeader;
    private string _protocol;
    private HttpResponseCode _code;
    private string _codeText;
    private HttpHeaderDictionary _headers;
    private int _contentLength;

    /// <returns>The response once it is complete, otherwise null (feed more data).</returns>
    public HttpResponse FeedData(byte[] data)
    {
        _buffer = HttpHeaderParser.Append(_buffer, data);

        if (_state == HttpReaderState.WaitingForHeader)
        {
            if (!HttpHeaderParser.TryReadHeader(ref _buffer, out var statusLine, out _headers))
            {
                return null;
            }

            ParseStatusLine(statusLine);
            if (_code.Code is >= 100 and < 200 and not 101)
            {
                // an interim response; the final one follows on the same connection
                return FeedData(Array.Empty<byte>());
            }

            if (_code.Code is < 200 or 204 or 304)
            {
                return Complete();
            }

            var transferEncoding = _headers.GetString("Transfer-Encoding");
            if (transferEncoding != null && transferEncoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
            {
                _state = HttpReaderState.WaitingForChunkedSize;
            }
            else
            {
                _contentLength = HttpHeaderParser.GetContentLength(_headers);
                _state = HttpReaderState.WaitingForPayload;
            }
        }

        return _state == HttpReaderState.WaitingForPayload ? ReadPayload() : ReadChunks();
    }

    private void ParseStatusLine(string statusLine)
    {
        var parts = statusLine.Split(' ', 3);
        if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var code))
        {
            throw new IOException($"Invalid HTTP status line '{statusLine}'.");
        }

        _protocol = parts[0];
        _code = new HttpResponseCode(code);
        _codeText = parts.Length > 2 ? parts[2] : string.Empty;
    }

    private HttpResponse ReadPayload()
    {
        if (!HttpHeaderParser.TryTake(ref _buffer, _contentLength, out var payload))
        {
            return null;
        }

        _body.Write(payload, 0, payload.Length);
        return Complete();
    }

    private HttpResponse ReadChunks()
    {
        while (true)
        {
            var sizeLineEnd = HttpHeaderParser.IndexOf(_buffer, HttpHeaderParser.CrLf, 0);
            if (sizeLineEnd < 0)
            {
                return null;
            }

            var sizeText = Encoding.ASCII.GetString(_buffer, 0, sizeLineEnd).Split(';')[0].Trim();
            if (!int.TryParse(sizeText, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var size) || size < 0)
            {
                throw new IOException($"Invalid chunk size '{sizeText}'.");
            }

            if (size == 0)
            {
                // the last chunk is followed by optional trailer lines and an empty line
                var end = HttpHeaderParser.FindSectionEnd(_buffer, sizeLineEnd);
                if (end < 0)
                {
                    return null;
                }

                _buffer = _buffer[end..];
                return Complete();
            }

            var dataStart = sizeLineEnd + HttpHeaderParser.CrLf.Length;
            var chunkEnd = dataStart + size + HttpHeaderParser.CrLf.Length;
            if (_buffer.Length < chunkEnd)
            {
                return null;
            }

            _body.Write(_buffer, dataStart, size);
            _buffer = _buffer[chunkEnd..];
        }
    }

    private HttpResponse Complete()
    {
        var response = new HttpResponse(_headers, _code, _codeText, Encoding.UTF8.GetString(_body.ToArray()), _protocol);
        _body = new MemoryStream();
        _state = HttpReaderState.WaitingForHeader;
        return response;
    }
}
