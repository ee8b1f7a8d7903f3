namespace Shared.Http;

/// <summary>
///     Value of the Accept header a REST fetcher adds to every request (e.g. a versioned API media type).
/// </summary>
public class HttpAcceptHeader
{
    public string Accept { get; set; }
}
