using System.Globalization;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Header;

namespace Shared.Http;

/// <summary>
///     HTTP/1.1 client on one persistent (keep-alive) connection. A non-success answer is thrown as the
///     <see cref="Exceptions.HttpException" /> for its status code.
/// </summary>
public class HttpConnection : IDisposable
{
    private readonly ICommunication _communication;
    private readonly object _requestLock = new();

    public HttpConnection(ICommunication communication, HttpHostname hostname)
    {
        _communication = communication;
        Hostname = hostname;
    }

    public HttpHostname Hostname { get; }

    public HttpResponse Request(HttpMethod method, HttpUri uri, HttpMimeType contentType, byte[] octets, HttpHeaderDictionary headers, int extraTimeout = 0)
    {
        var requestHeaders = new HttpHeaderDictionary();
        requestHeaders.Add("Host", Hostname.Name);
        foreach (var header in headers.Headers)
        {
            requestHeaders.Add(header.Key, header.Value);
        }

        requestHeaders.Add("Content-Type", contentType.MimeType);
        requestHeaders.Add("Content-Length", octets.Length.ToString(CultureInfo.InvariantCulture));

        var requestHeader = Encoding.UTF8.GetBytes(HttpRequestHeader.Write(method, uri, requestHeaders));
        var request = HttpHeaderParser.Append(requestHeader, octets);

        HttpResponse response;
        lock (_requestLock)
        {
            _communication.Send(request);

            var reader = new HttpResponseReader();
            do
            {
                response = reader.FeedData(_communication.Read(extraTimeout));
            } while (response == null);

            if (string.Equals(response.Headers.GetString("Connection"), "close", StringComparison.OrdinalIgnoreCase))
            {
                // the server ends the connection; the next request fails and the caller reconnects
                _communication.Dispose();
            }
        }

        if (!response.Code.IsSuccess)
        {
            throw response.Code.ToException(new HttpResponseMessage(response.CodeText), response.Headers, response.Body);
        }

        return response;
    }

    public void Dispose()
    {
        _communication.Dispose();
    }
}
