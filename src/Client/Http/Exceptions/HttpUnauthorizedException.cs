namespace Shared.Http.Exceptions;

/// <summary>
///     HTTP 401 Unauthorized.
/// </summary>
public class HttpUnauthorizedException : HttpException
{
    public HttpUnauthorizedException(string body, string message) : base(401, body, message)
    {
    }
}
