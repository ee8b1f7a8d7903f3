namespace Shared.Http;

/// <summary>
///     Message text of an HTTP error (the reason phrase of the status line).
/// </summary>
public class HttpResponseMessage
{
    public HttpResponseMessage(string message)
    {
        Message = message;
    }

    public string Message { get; }
}
