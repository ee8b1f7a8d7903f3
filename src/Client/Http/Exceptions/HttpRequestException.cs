namespace Shared.Http.Exceptions;

/// <summary>
///     HTTP 400 Bad Request.
/// </summary>
public class HttpRequestException : HttpException
{
    public HttpRequestException(string body, string message) : base(400, body, message)
    {
    }
}
