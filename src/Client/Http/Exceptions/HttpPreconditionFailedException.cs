namespace Shared.Http.Exceptions;

/// <summary>
///     HTTP 412 Precondition Failed.
/// </summary>
public class HttpPreconditionFailedException : HttpException
{
    public HttpPreconditionFailedException(string body, string message) : base(412, body, message)
    {
    }
}
