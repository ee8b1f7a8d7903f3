using Shared.Http.Header;

namespace Shared.Http;

/// <summary>
///     An HTTP response: status line, headers and body.
/// </summary>
public class HttpResponse
{
    public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string codeText, string body, string protocol = "HTTP/1.1")
    {
        Headers = headers;
        Code = code;
        CodeText = codeText;
        Body = body;
        Protocol = protocol;
    }

    public HttpHeaderDictionary Headers { get; }

    public HttpResponseCode Code { get; }

    public string CodeText { get; }

    public string Body { get; }

    public string Protocol { get; }
}
