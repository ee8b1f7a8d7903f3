namespace Shared.Http;

/// <summary>
///     Value of the Content-Type header of a request body.
/// </summary>
public class HttpMimeType
{
    public HttpMimeType(string mimeType)
    {
        MimeType = mimeType;
    }

    public string MimeType { get; }

    public override string ToString()
    {
        return MimeType;
    }
}
