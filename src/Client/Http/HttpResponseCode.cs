using Shared.Http.Exceptions;
using Shared.Http.Header;

namespace Shared.Http;

/// <summary>
///     Status code of an HTTP response.
/// </summary>
public class HttpResponseCode
{
    public HttpResponseCode(int code)
    {
        Code = code;
    }

    public int Code { get; }

    /// <summary>
    ///     Informational (e.g. 101 Switching Protocols) and 2xx codes; everything else is an error.
    /// </summary>
    public bool IsSuccess => Code is >= 100 and < 300;

    /// <summary>
    ///     The exception for this status code that the callers tell apart.
    /// </summary>
    public Exception ToException(HttpResponseMessage message, HttpHeaderDictionary headers, string body)
    {
        var text = message.Message;
        return Code switch
        {
            303 => new HttpSeeOtherException(body, text),
            400 => new HttpRequestException(body, text),
            401 => new HttpUnauthorizedException(body, text),
            402 => new HttpLicenseException(body, text),
            404 => new HttpNotFoundException(body, text),
            406 => new HttpNotAcceptableException(body, text),
            412 => new HttpPreconditionFailedException(body, text),
            500 => new HttpInternalServerError(body, text),
            _ => new HttpException(Code, body, text)
        };
    }

    /// <summary>
    ///     A client error (4xx): the request was rejected because of what the user entered (e.g. a wrong OTP or password).
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode)
    {
        return statusCode is >= 400 and < 500;
    }

    public override string ToString()
    {
        return Code.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
