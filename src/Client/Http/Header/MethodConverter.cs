namespace Shared.Http.Header;

public static class MethodConverter
{
    /// <returns>The method as written in the request line, e.g. "GET".</returns>
    public static string MethodToString(HttpMethod method)
    {
        return method switch
        {
            HttpMethod.Get => "GET",
            HttpMethod.Post => "POST",
            HttpMethod.Put => "PUT",
            HttpMethod.Delete => "DELETE",
            _ => throw new ArgumentOutOfRangeException(nameof(method), method, null)
        };
    }
}
