namespace Shared.Http.Header;

/// <summary>
///     HTTP headers in insertion order. Names are case-insensitive; adding an existing name replaces its value.
/// </summary>
public class HttpHeaderDictionary
{
    private readonly List<KeyValuePair<string, string>> _headers = new();

    public IEnumerable<KeyValuePair<string, string>> Headers => _headers;

    public void Add(HttpHeaderName name, HttpHeaderValue value)
    {
        Add(name.Name, value.Value);
    }

    public void Add(string name, string value)
    {
        var index = IndexOf(name);
        if (index >= 0)
        {
            _headers[index] = new KeyValuePair<string, string>(name, value);
        }
        else
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }
    }

    public bool Exists(string name)
    {
        return IndexOf(name) >= 0;
    }

    /// <returns>The value of the header, or null if there is none.</returns>
    public string GetString(string name)
    {
        var index = IndexOf(name);
        return index >= 0 ? _headers[index].Value : null;
    }

    public string GetString(HttpHeaderName name)
    {
        return GetString(name.Name);
    }

    private int IndexOf(string name)
    {
        return _headers.FindIndex(header => string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase));
    }
}
