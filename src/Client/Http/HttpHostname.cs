namespace Shared.Http;

/// <summary>
///     Host name sent in the Host header of the requests of a <see cref="HttpConnection" />.
/// </summary>
public class HttpHostname
{
    public HttpHostname(string hostname)
    {
        Name = hostname;
    }

    public string Name { get; }

    public override string ToString()
    {
        return Name;
    }
}
