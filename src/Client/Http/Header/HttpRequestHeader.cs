using System.Text;

namespace Shared.Http.Header;

public static class HttpRequestHeader
{
    /// <returns>Request line and header lines of an HTTP/1.1 request, including the empty line that ends the header.</returns>
    public static string Write(HttpMethod method, HttpUri uri, HttpHeaderDictionary headers)
    {
        var builder = new StringBuilder();
        builder.Append(MethodConverter.MethodToString(method)).Append(' ').Append(uri.Uri).Append(" HTTP/1.1\r\n");
        HttpHeaderParser.Write(builder, headers);
        return builder.ToString();
    }
}
