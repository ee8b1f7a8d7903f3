using System.Globalization;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Header;

namespace Shared.Http;

public static class HttpResponseWriter
{
    /// <summary>
    ///     Sends the response; a Content-Length header is added when the response may have a body and has none.
    /// </summary>
    public static void WriteResponse(ICommunication stream, HttpResponse response)
    {
        var body = Encoding.UTF8.GetBytes(response.Body ?? string.Empty);
        var code = response.Code.Code;

        var builder = new StringBuilder();
        builder.Append(response.Protocol).Append(' ').Append(response.Code).Append(' ')
            .Append(response.CodeText.TrimEnd('\r')).Append("\r\n");
        if (code is >= 200 and not 204 and not 304 && !response.Headers.Exists("Content-Length"))
        {
            builder.Append("Content-Length: ").Append(body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        }

        HttpHeaderParser.Write(builder, response.Headers);

        var header = Encoding.UTF8.GetBytes(builder.ToString());
        stream.Send(HttpHeaderParser.Append(header, body));
    }
}
