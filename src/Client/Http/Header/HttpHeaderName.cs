namespace Shared.Http.Header;

public class HttpHeaderName
{
    public HttpHeaderName(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
