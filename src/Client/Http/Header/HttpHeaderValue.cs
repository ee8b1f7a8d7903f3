namespace Shared.Http.Header;

public class HttpHeaderValue
{
    public HttpHeaderValue(string value)
    {
        Value = value;
    }

    public string Value { get; }
}
