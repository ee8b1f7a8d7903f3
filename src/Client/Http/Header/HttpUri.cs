namespace Shared.Http.Header;

/// <summary>
///     Request target of an HTTP request (path and query).
/// </summary>
public class HttpUri
{
    public HttpUri(string uri)
    {
        Uri = uri;
    }

    public string Uri { get; }

    public override string ToString()
    {
        return Uri;
    }
}
