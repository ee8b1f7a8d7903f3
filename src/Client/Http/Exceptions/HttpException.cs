namespace Shared.Http.Exceptions;

/// <summary>
///     The server answered with a non-success status code.
/// </summary>
public class HttpException : Exception
{
    public HttpException(int statusCode, string body, string message) : base(message)
    {
        StatusCode = statusCode;
        Body = body;
    }

    public int StatusCode { get; }

    public string Body { get; }
}
