namespace Shared.Http.Exceptions;

/// <summary>
///     HTTP 303 See Other.
/// </summary>
public class HttpSeeOtherException : HttpException
{
    public HttpSeeOtherException(string body, string message) : base(303, body, message)
    {
    }
}
