namespace Shared.Http.Exceptions;

/// <summary>
///     HTTP 406 Not Acceptable: the requested API version is not supported.
/// </summary>
public class HttpNotAcceptableException : HttpException
{
    public HttpNotAcceptableException(string body, string message) : base(406, body, message)
    {
    }
}
